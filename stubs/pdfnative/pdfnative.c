/* Stand-in for the native PDF library LorvoLor loads by the name LorvoLorPdf (LorvoLor's
 * DocConvertMgr declares each export's signature). Plain, but computed from the file: opening
 * reads the page tree and checks the password (Standard security handler, revision 2); a page
 * "renders" as a white BMP of its size at the asked dpi; images-to-PDF writes blank pages of the
 * images' sizes (96 dpi); ink, pictures, text annotations and form values are recorded as
 * annotations and field values, and closing appends them to the file as an incremental update.
 * Text comes in as zero-terminated UTF-16. bool arguments are 4-byte BOOLs. */
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "pdfnative.h"

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Doc **docs;
static int ndocs;

/* UTF-16 to UTF-8 (for file names), in a new buffer. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
    {
        n++;
    }
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
        {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c < 0x80)
        {
            *o++ = (char)c;
        }
        else if (c < 0x800)
        {
            *o++ = (char)(0xC0 | c >> 6);
            *o++ = (char)(0x80 | (c & 0x3F));
        }
        else if (c < 0x10000)
        {
            *o++ = (char)(0xE0 | c >> 12);
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *o++ = (char)(0xF0 | c >> 18);
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

/* A password as the bytes the security handler takes (one byte per character). */
static int password_bytes(const uint16_t *s, unsigned char out[32])
{
    int n = 0;
    for (; s != NULL && s[n] && n < 32; n++)
    {
        out[n] = s[n] < 256 ? (unsigned char)s[n] : '?';
    }
    return n;
}

static Doc *doc(int handle)
{
    return handle >= 1 && handle <= ndocs ? docs[handle - 1] : NULL;
}

static void free_doc(Doc *d)
{
    for (int i = 0; i < d->nadds; i++)
    {
        free(d->adds[i].dict);
        for (int k = 0; k < d->adds[i].nstr; k++)
        {
            free(d->adds[i].vals[k]);
        }
    }
    free(d->adds);
    free(d->path);
    free(d->data);
    free(d->objs);
    free(d->gens);
    free(d->pageObj);
    free(d->pageBox);
    free(d);
}

static unsigned char *read_file(const char *path, long *len)
{
    FILE *f = fopen(path, "rb");
    if (f == NULL)
    {
        return NULL;
    }
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *data = malloc(*len + 1);
    if (fread(data, 1, *len, f) != (size_t)*len)
    {
        free(data);
        data = NULL;
    }
    else
    {
        data[*len] = 0;
    }
    fclose(f);
    return data;
}

/* A handle (> 0); -1 not a readable PDF, -2 reference password needed or wrong, -3 edit password
 * wrong. A null password is none. readOnly is taken as given: the file is read whole at open and
 * not held, and additions are written back at close. */
EXPORT int PDFOpen(const uint16_t *path, const uint16_t *refPassword, const uint16_t *editPassword, int readOnly)
{
    (void)readOnly;
    if (path == NULL)
    {
        return -1;
    }
    Doc *d = calloc(1, sizeof(Doc));
    d->path = utf8(path);
    d->data = (char *)read_file(d->path, &d->len);
    if (d->data == NULL || pdf_load(d) != 0)
    {
        free_doc(d);
        return -1;
    }
    unsigned char pw[32];
    int n = password_bytes(refPassword, pw);
    if (d->encrypted)
    {
        d->needsPassword = !pdf_check_user(d, (const unsigned char *)"", 0);
        if (!pdf_check_user(d, pw, n) && !pdf_check_owner(d, pw, n))
        {
            free_doc(d);
            return -2;
        }
        n = password_bytes(editPassword, pw);
        if (n > 0 && !pdf_check_owner(d, pw, n))
        {
            free_doc(d);
            return -3;
        }
    }
    pthread_mutex_lock(&lock);
    int h = 0;
    while (h < ndocs && docs[h] != NULL)
    {
        h++;
    }
    if (h == ndocs)
    {
        docs = realloc(docs, ++ndocs * sizeof(Doc *));
    }
    docs[h] = d;
    pthread_mutex_unlock(&lock);
    return h + 1;
}

/* Writes a PDF string (UTF-16BE text or bytes) as hex, encrypted for object num when needed. */
static void put_string(FILE *f, Doc *d, int num, int gen, const unsigned char *s, int len)
{
    unsigned char *b = malloc(len + 1);
    memcpy(b, s, len);
    if (d->encrypted)
    {
        pdf_crypt_string(d, num, gen, b, len);
    }
    fputc('<', f);
    for (int i = 0; i < len; i++)
    {
        fprintf(f, "%02X", b[i]);
    }
    fputc('>', f);
    free(b);
}

/* Copies the entries of the dictionary at p ("<<"), leaving out the entry key. */
static void put_dict_without(FILE *f, Doc *d, const char *p, const char *key)
{
    const char *e = d->data + d->len, *end = pdf_skip(p, e) - 2, *v = pdf_dict_get(p, e, key);
    p += 2;
    if (v == NULL)
    {
        fwrite(p, 1, end - p, f);
        return;
    }
    const char *k = v - 1;
    while (*k != '/')
    {
        k--;
    }
    fwrite(p, 1, k - p, f);
    const char *after = pdf_skip(v, e);
    fwrite(after, 1, end - after, f);
}

/* Appends the recorded additions as an incremental update: new annotation objects, each changed
 * page with them in its /Annots, each filled field with its /V, then xref and trailer. */
static int write_back(Doc *d)
{
    const char *e = d->data + d->len;
    FILE *f = fopen(d->path, "r+b");
    if (f == NULL)
    {
        return -1;
    }
    fseek(f, 0, SEEK_END);
    fputc('\n', f);
    int next = d->nobjs, nwritten = 0;
    int *nums = malloc((d->nadds + d->npages) * sizeof(int));
    long *offs = malloc((d->nadds + d->npages) * sizeof(long));
    for (int i = 0; i < d->nadds; i++)
    {
        Addition *a = &d->adds[i];
        int num = a->page > 0 ? next++ : a->field;
        int gen = a->page > 0 ? 0 : d->gens[num];
        nums[nwritten] = num;
        offs[nwritten++] = ftell(f);
        fprintf(f, "%d %d obj\n<<", num, gen);
        if (a->page > 0)
        {
            fprintf(f, " /Type /Annot /P %d 0 R %s", d->pageObj[a->page - 1], a->dict);
        }
        else
        {
            put_dict_without(f, d, pdf_obj(d, num), "/V");
        }
        for (int k = 0; k < a->nstr; k++)
        {
            fprintf(f, " %s ", a->keys[k]);
            put_string(f, d, num, gen, a->vals[k], a->lens[k]);
        }
        fputs(" >>\nendobj\n", f);
        a->field = num;
    }
    for (int page = 1; page <= d->npages; page++)
    {
        int any = 0;
        for (int i = 0; i < d->nadds; i++)
        {
            any |= d->adds[i].page == page;
        }
        if (!any)
        {
            continue;
        }
        int num = d->pageObj[page - 1];
        const char *body = pdf_obj(d, num);
        nums[nwritten] = num;
        offs[nwritten++] = ftell(f);
        fprintf(f, "%d %d obj\n<< /Annots [", num, d->gens[num]);
        const char *old = pdf_resolve(d, pdf_dict_get(body, e, "/Annots"));
        if (old != NULL && *old == '[')
        {
            fwrite(old + 1, 1, pdf_skip(old, e) - old - 2, f);
        }
        for (int i = 0; i < d->nadds; i++)
        {
            if (d->adds[i].page == page)
            {
                fprintf(f, " %d 0 R", d->adds[i].field);
            }
        }
        fputs(" ] ", f);
        put_dict_without(f, d, body, "/Annots");
        fputs(" >>\nendobj\n", f);
    }
    const char *prev = pdf_last(d, "startxref");
    long xref = ftell(f);
    fprintf(f, "xref\n0 1\n0000000000 65535 f \n");
    for (int i = 0; i < nwritten; i++)
    {
        fprintf(f, "%d 1\n%010ld %05d n \n", nums[i], offs[i], nums[i] < d->nobjs ? d->gens[nums[i]] : 0);
    }
    fprintf(f, "trailer\n<< /Size %d /Root %d 0 R", next, pdf_ref(pdf_last(d, "/Root"), e));
    if (prev != NULL)
    {
        fprintf(f, " /Prev %ld", (long)pdf_number(prev, e));
    }
    if (d->encrypted)
    {
        const char *enc = pdf_last(d, "/Encrypt"), *id = pdf_last(d, "/ID");
        fputs(" /Encrypt ", f);
        fwrite(enc, 1, pdf_skip(enc, e) - enc, f);
        fputs(" /ID ", f);
        fwrite(id, 1, pdf_skip(id, e) - id, f);
    }
    fprintf(f, " >>\nstartxref\n%ld\n%%%%EOF\n", xref);
    free(nums);
    free(offs);
    return fclose(f) == 0 ? 0 : -1;
}

/* Closes a handle; writes the additions back first. */
EXPORT int PDFClose(int handle)
{
    pthread_mutex_lock(&lock);
    Doc *d = doc(handle);
    if (d != NULL)
    {
        docs[handle - 1] = NULL;
    }
    pthread_mutex_unlock(&lock);
    if (d == NULL)
    {
        return -1;
    }
    int r = d->nadds > 0 ? write_back(d) : 0;
    free_doc(d);
    return r;
}

/* Size of a page in points (1-based page). */
EXPORT int nsGetPageSize(int handle, int page, double *width, double *height)
{
    Doc *d = doc(handle);
    if (d == NULL || page < 1 || page > d->npages)
    {
        return -1;
    }
    const double *b = d->pageBox + 4 * (page - 1);
    *width = b[2] > b[0] ? b[2] - b[0] : b[0] - b[2];
    *height = b[3] > b[1] ? b[3] - b[1] : b[1] - b[3];
    return *width > 0 && *height > 0 ? 0 : -1;
}

/* Page count, protection and the 11 permission bytes in LorvoLor's PdfSecurityInfo order, taken
 * from the /P bits of revision 2 (print 3, modify 4, copy 5, annotate 6); all 1 when unencrypted. */
EXPORT int nsGetDocumentInfo(int handle, int *pageCount, int *isRecommendNoteProtected, int *isReferenceProtected, int *isEditProtected, unsigned char *permissions)
{
    static const int bits[11] = { 3, 3, 4, 4, 5, 5, 5, 6, 6, 6, 4 };
    Doc *d = doc(handle);
    if (d == NULL)
    {
        return -1;
    }
    *pageCount = d->npages;
    *isRecommendNoteProtected = 0;
    *isReferenceProtected = d->needsPassword;
    *isEditProtected = d->encrypted;
    for (int i = 0; i < 11; i++)
    {
        permissions[i] = !d->encrypted || (d->P >> (bits[i] - 1) & 1);
    }
    return 0;
}

/* The page as a white 24-bit BMP of its size at dpi. Returns the BMP's size in bytes, writing it
 * into buffer when buffer is given and large enough; -1 for a bad handle, page or dpi. */
EXPORT int nsRenderPage(int handle, int page, int dpi, unsigned char *buffer, int bufferSize)
{
    double w, h;
    if (dpi <= 0 || nsGetPageSize(handle, page, &w, &h) != 0)
    {
        return -1;
    }
    long cx = (long)(w * dpi / 72 + 0.5), cy = (long)(h * dpi / 72 + 0.5), stride = (cx * 3 + 3) & ~3L;
    long size = 54 + stride * cy;
    if (cx < 1 || cy < 1 || size > 0x7FFFFFFF)
    {
        return -1;
    }
    if (buffer == NULL)
    {
        return (int)size;
    }
    if (bufferSize < size)
    {
        return -1;
    }
    uint32_t header[13] = { (uint32_t)size, 0, 54, 40, (uint32_t)cx, (uint32_t)cy, 1 | 24 << 16, 0, (uint32_t)(stride * cy), (uint32_t)(dpi / 0.0254 + 0.5), (uint32_t)(dpi / 0.0254 + 0.5), 0, 0 };
    buffer[0] = 'B';
    buffer[1] = 'M';
    for (int i = 0; i < 13 * 4; i++)
    {
        buffer[2 + i] = (unsigned char)(header[i / 4] >> (8 * (i % 4)));
    }
    memset(buffer + 54, 0xFF, size - 54);
    return (int)size;
}

/* Width and height in pixels from a PNG, JPEG or BMP file's header; -1 for another file. */
static int image_size(const char *path, long *w, long *h)
{
    long len = 0;
    unsigned char *b = read_file(path, &len);
    int r = -1;
    if (b != NULL && len > 26 && memcmp(b, "\x89PNG\r\n\x1a\n", 8) == 0)
    {
        *w = (long)b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19];
        *h = (long)b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23];
        r = 0;
    }
    else if (b != NULL && len > 26 && b[0] == 'B' && b[1] == 'M')
    {
        *w = (int32_t)(b[18] | b[19] << 8 | b[20] << 16 | (uint32_t)b[21] << 24);
        *h = labs((int32_t)(b[22] | b[23] << 8 | b[24] << 16 | (uint32_t)b[25] << 24));
        r = 0;
    }
    else if (b != NULL && len > 4 && b[0] == 0xFF && b[1] == 0xD8)
    {
        for (long i = 2; i + 9 < len && b[i] == 0xFF; i += 2 + (b[i + 2] << 8 | b[i + 3]))
        {
            int m = b[i + 1];
            if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
            {
                *h = b[i + 5] << 8 | b[i + 6];
                *w = b[i + 7] << 8 | b[i + 8];
                r = 0;
                break;
            }
        }
    }
    free(b);
    return r == 0 && *w > 0 && *h > 0 ? 0 : -1;
}

/* Writes dst: one blank page per image, each the image's size at 96 dpi. images is a list of
 * zero-terminated paths ending in an empty one. The stand-in writes no encrypted PDF, so a
 * password makes it fail. */
EXPORT int nsImagesToPDF(const uint16_t *images, const uint16_t *refPassword, const uint16_t *editPassword, const uint16_t *dst)
{
    unsigned char pw[32];
    if (images == NULL || dst == NULL || password_bytes(refPassword, pw) > 0 || password_bytes(editPassword, pw) > 0)
    {
        return -1;
    }
    int n = 0;
    double *sizes = NULL;
    for (const uint16_t *p = images; *p; n++)
    {
        char *path = utf8(p);
        long w, h;
        int r = image_size(path, &w, &h);
        free(path);
        if (r != 0)
        {
            free(sizes);
            return -1;
        }
        sizes = realloc(sizes, (n + 1) * 2 * sizeof(double));
        sizes[2 * n] = w * 0.75;
        sizes[2 * n + 1] = h * 0.75;
        while (*p++)
        {
        }
    }
    char *path = utf8(dst);
    FILE *f = n > 0 ? fopen(path, "wb") : NULL;
    free(path);
    if (f == NULL)
    {
        free(sizes);
        return -1;
    }
    long *offs = malloc((n + 3) * sizeof(long));
    fputs("%PDF-1.4\n", f);
    offs[1] = ftell(f);
    fputs("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n", f);
    offs[2] = ftell(f);
    fputs("2 0 obj\n<< /Type /Pages /Kids [", f);
    for (int i = 0; i < n; i++)
    {
        fprintf(f, " %d 0 R", i + 3);
    }
    fprintf(f, " ] /Count %d >>\nendobj\n", n);
    for (int i = 0; i < n; i++)
    {
        offs[i + 3] = ftell(f);
        fprintf(f, "%d 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 %.2f %.2f] >>\nendobj\n", i + 3, sizes[2 * i], sizes[2 * i + 1]);
    }
    long xref = ftell(f);
    fprintf(f, "xref\n0 %d\n0000000000 65535 f \n", n + 3);
    for (int i = 1; i < n + 3; i++)
    {
        fprintf(f, "%010ld 00000 n \n", offs[i]);
    }
    fprintf(f, "trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%ld\n%%%%EOF\n", n + 3, xref);
    free(offs);
    free(sizes);
    return fclose(f) == 0 ? 0 : -1;
}

/* Records an annotation dictionary for a page, with up to three text strings (key, bytes). */
static Addition *add(Doc *d, int page, char *dict)
{
    d->adds = realloc(d->adds, (d->nadds + 1) * sizeof(Addition));
    Addition *a = &d->adds[d->nadds++];
    memset(a, 0, sizeof(*a));
    a->page = page;
    a->dict = dict;
    return a;
}

static void add_string(Addition *a, const char *key, const unsigned char *s, int len)
{
    a->keys[a->nstr] = key;
    a->vals[a->nstr] = malloc(len + 1);
    memcpy(a->vals[a->nstr], s, len);
    a->lens[a->nstr++] = len;
}

/* UTF-16 text as a PDF text string: UTF-16BE with its byte order mark. */
static void add_text(Addition *a, const char *key, const uint16_t *text)
{
    int n = 0;
    while (text != NULL && text[n])
    {
        n++;
    }
    unsigned char *s = malloc(2 * n + 2);
    s[0] = 0xFE;
    s[1] = 0xFF;
    for (int i = 0; i < n; i++)
    {
        s[2 + 2 * i] = (unsigned char)(text[i] >> 8);
        s[3 + 2 * i] = (unsigned char)text[i];
    }
    add_string(a, key, s, 2 * n + 2);
    free(s);
}

static char *format(const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(NULL, 0, fmt, ap);
    va_end(ap);
    char *s = malloc(n + 1);
    va_start(ap, fmt);
    vsnprintf(s, n + 1, fmt, ap);
    va_end(ap);
    return s;
}

/* A rectangle (RECT: x, y, width, height, y downwards) measured in a frame (RECT 0, 0, w, h;
 * NULL: page points) as a PDF /Rect on the page. */
static void page_rect(Doc *d, int page, const unsigned char *rect, const unsigned char *frame, double out[4])
{
    double r[4], fr[4] = { 0, 0, 0, 0 };
    const double *b = d->pageBox + 4 * (page - 1);
    memcpy(r, rect, sizeof(r));
    if (frame != NULL)
    {
        memcpy(fr, frame, sizeof(fr));
    }
    double sx = fr[2] > 0 ? (b[2] - b[0]) / fr[2] : 1, sy = fr[3] > 0 ? (b[3] - b[1]) / fr[3] : 1;
    out[0] = b[0] + r[0] * sx;
    out[1] = b[3] - (r[1] + r[3]) * sy;
    out[2] = b[0] + (r[0] + r[2]) * sx;
    out[3] = b[3] - r[1] * sy;
}

static int valid_page(Doc *d, int page)
{
    return d != NULL && page >= 1 && page <= d->npages;
}

/* One figure of a stroke's outline; the outline is the stroke AddInkInfo2 sends next, which the
 * stand-in keeps as an Ink annotation, so figures and segments are only checked. */
EXPORT int SetInkStart(int handle, int isClosed, double x, double y, int isFirstFigure)
{
    (void)isClosed, (void)x, (void)y, (void)isFirstFigure;
    Doc *d = doc(handle);
    if (d == NULL)
    {
        return -1;
    }
    return 0;
}

EXPORT int PushInkDatatoPDF(int handle, int type, const unsigned char *points, int pointsLength)
{
    Doc *d = doc(handle);
    if (d == NULL || type < 1 || type > 7 || points == NULL || pointsLength % 16 != 0)
    {
        return -1;
    }
    return 0;
}

/* A stroke (points in page points, y downwards) as an Ink annotation of colour 0x00BBGGRR. */
static int ink(Doc *d, const unsigned char *points, int pointsLength, const unsigned char *rect, int color, double alpha, double width, int page)
{
    if (!valid_page(d, page) || points == NULL || rect == NULL || pointsLength <= 0 || pointsLength % 16 != 0)
    {
        return -1;
    }
    double r[4];
    page_rect(d, page, rect, NULL, r);
    const double *b = d->pageBox + 4 * (page - 1);
    size_t cap = 64 + pointsLength * 3, used = 0;
    char *list = malloc(cap);
    for (int i = 0; i < pointsLength / 16; i++)
    {
        double p[2];
        memcpy(p, points + 16 * i, sizeof(p));
        used += snprintf(list + used, cap - used, " %.2f %.2f", b[0] + p[0], b[3] - p[1]);
    }
    add(d, page, format("/Subtype /Ink /Rect [%.2f %.2f %.2f %.2f] /InkList [[%s ]] /C [%.3f %.3f %.3f] /CA %.3f /BS << /W %.2f >>",
        r[0], r[1], r[2], r[3], list, (color & 255) / 255.0, (color >> 8 & 255) / 255.0, (color >> 16 & 255) / 255.0, alpha, width));
    free(list);
    return 0;
}

EXPORT int AddInkInfo2(int handle, const unsigned char *points, int pointsLength, const unsigned char *pressures, const unsigned char *rect, int color, int alpha, double width, int page)
{
    (void)pressures;
    return ink(doc(handle), points, pointsLength, rect, color, alpha / 255.0, width, page);
}

EXPORT int AddInkInfo(int handle, const unsigned char *points, int pointsLength, const unsigned char *pressures, const unsigned char *rect, int strokeIndex, int color, double width, int page)
{
    (void)pressures, (void)strokeIndex;
    return ink(doc(handle), points, pointsLength, rect, color, 1.0, width, page);
}

/* A picture file placed at objRect (in frameRect) on a page: 1 done, -1 otherwise. The stand-in
 * embeds no image data; it records a Stamp annotation naming the file. */
EXPORT int AddImageObject(int handle, const uint16_t *imagePath, const unsigned char *objRect, const unsigned char *frameRect, int page)
{
    Doc *d = doc(handle);
    long w, h;
    char *path = imagePath != NULL ? utf8(imagePath) : NULL;
    int ok = valid_page(d, page) && path != NULL && objRect != NULL && image_size(path, &w, &h) == 0;
    free(path);
    if (!ok)
    {
        return -1;
    }
    double r[4];
    page_rect(d, page, objRect, frameRect, r);
    add_text(add(d, page, format("/Subtype /Stamp /Name /Image /Rect [%.2f %.2f %.2f %.2f]", r[0], r[1], r[2], r[3])), "/Contents", imagePath);
    return 1;
}

/* The object number of a form field of the type (0: text field) on page whose widget meets rect
 * (in a width x height frame), or -1. */
EXPORT int64_t ExistForm(int handle, int page, const unsigned char *rect, int width, int height, int formType)
{
    Doc *d = doc(handle);
    if (!valid_page(d, page) || rect == NULL || formType != 0)
    {
        return -1;
    }
    const char *e = d->data + d->len;
    double frame[4] = { 0, 0, width, height }, r[4];
    page_rect(d, page, rect, (const unsigned char *)frame, r);
    const char *annots = pdf_resolve(d, pdf_dict_get(pdf_obj(d, d->pageObj[page - 1]), e, "/Annots"));
    for (const char *p = annots != NULL && *annots == '[' ? pdf_ws(annots + 1, e) : e; p < e && *p != ']'; p = pdf_ws(pdf_skip(p, e), e))
    {
        int num = pdf_ref(p, e);
        const char *w = pdf_obj(d, num);
        const char *ft = w ? pdf_dict_get(w, e, "/FT") : NULL;
        const char *parent = w ? pdf_dict_get(w, e, "/Parent") : NULL;
        if (ft == NULL && parent != NULL)
        {
            ft = pdf_dict_get(pdf_resolve(d, parent), e, "/FT");
        }
        const char *box = w ? pdf_resolve(d, pdf_dict_get(w, e, "/Rect")) : NULL;
        if (ft == NULL || strncmp(ft, "/Tx", 3) != 0 || box == NULL || *box != '[')
        {
            continue;
        }
        double b[4];
        const char *q = box + 1;
        for (int k = 0; k < 4; k++, q = pdf_skip(q, e))
        {
            b[k] = pdf_number(q, e);
        }
        if (r[0] < (b[0] > b[2] ? b[0] : b[2]) && r[2] > (b[0] < b[2] ? b[0] : b[2]) && r[1] < (b[1] > b[3] ? b[1] : b[3]) && r[3] > (b[1] < b[3] ? b[1] : b[3]))
        {
            return num;
        }
    }
    return -1;
}

/* Sets the value of the field object id. */
EXPORT int InsertTextToForm(int handle, const uint16_t *text, int64_t id)
{
    Doc *d = doc(handle);
    const char *field = d != NULL && id >= 0 && id < d->nobjs ? pdf_obj(d, (int)id) : NULL;
    if (field == NULL || field[0] != '<' || field[1] != '<')
    {
        return -1;
    }
    Addition *a = add(d, 0, NULL);
    a->field = (int)id;
    add_text(a, "/V", text);
    return 0;
}

/* A FreeText annotation at rect (in frameRect). Colours are 0x00BBGGRR, -1 when not given. */
EXPORT int CreateTextAnnotation(int handle, const uint16_t *text, int page, const unsigned char *rect, const unsigned char *frameRect, const uint16_t *fontName, int fontSize, int fontColor, int showBorder, int borderColor, int backgroundColor)
{
    Doc *d = doc(handle);
    if (!valid_page(d, page) || rect == NULL || fontSize <= 0)
    {
        return -1;
    }
    double r[4];
    page_rect(d, page, rect, frameRect, r);
    int c = fontColor < 0 ? 0 : fontColor;
    char *dict = format("/Subtype /FreeText /Rect [%.2f %.2f %.2f %.2f] /BS << /W %d >>", r[0], r[1], r[2], r[3], showBorder ? 1 : 0);
    int colors[2] = { borderColor, backgroundColor };
    for (int k = 0; k < 2; k++)
    {
        if (colors[k] >= 0)
        {
            char *more = format("%s /%s [%.3f %.3f %.3f]", dict, k == 0 ? "C" : "IC", (colors[k] & 255) / 255.0, (colors[k] >> 8 & 255) / 255.0, (colors[k] >> 16 & 255) / 255.0);
            free(dict);
            dict = more;
        }
    }
    Addition *a = add(d, page, dict);
    add_text(a, "/Contents", text);
    char *da = format("/Helv %d Tf %.3f %.3f %.3f rg", fontSize, (c & 255) / 255.0, (c >> 8 & 255) / 255.0, (c >> 16 & 255) / 255.0);
    add_string(a, "/DA", (const unsigned char *)da, (int)strlen(da));
    free(da);
    uint16_t style[128];
    int n = 0;
    for (const char *s = "font: "; *s; s++)
    {
        style[n++] = (uint16_t)*s;
    }
    for (int i = 0; fontName != NULL && fontName[i] && n < 100; i++)
    {
        style[n++] = fontName[i];
    }
    char size[16];
    snprintf(size, sizeof(size), " %dpt", fontSize);
    for (const char *s = size; *s; s++)
    {
        style[n++] = (uint16_t)*s;
    }
    style[n] = 0;
    add_text(a, "/DS", style);
    return 0;
}
