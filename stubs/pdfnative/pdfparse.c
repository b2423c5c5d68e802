/* Stand-in for the file reading of the native PDF library LorvoLor loads (LorvoLorPdf): a small
 * reader of PDF objects. It finds every "N G obj" in the file (the last one of a number wins, as
 * with incremental updates), the newest trailer's /Root, /Encrypt and /ID, and walks the page tree
 * from /Root for each page's object and MediaBox (inherited from its parents). Objects inside
 * compressed object streams are not read. */
#define _GNU_SOURCE
#include <stdlib.h>
#include <string.h>
#include "pdfnative.h"

static int is_ws(int c)
{
    return c == ' ' || c == '\n' || c == '\r' || c == '\t' || c == '\f' || c == 0;
}

static int is_delim(int c)
{
    return c == '(' || c == ')' || c == '<' || c == '>' || c == '[' || c == ']' || c == '{' || c == '}' || c == '/' || c == '%';
}

static int is_digit(int c)
{
    return c >= '0' && c <= '9';
}

/* Past white space and comments. */
const char *pdf_ws(const char *p, const char *e)
{
    while (p < e)
    {
        if (is_ws((unsigned char)*p))
        {
            p++;
        }
        else if (*p == '%')
        {
            while (p < e && *p != '\n' && *p != '\r')
            {
                p++;
            }
        }
        else
        {
            break;
        }
    }
    return p;
}

static const char *skip_string(const char *p, const char *e)
{
    int depth = 0;
    while (p < e)
    {
        if (*p == '\\')
        {
            p += 2;
            continue;
        }
        if (*p == '(')
        {
            depth++;
        }
        else if (*p == ')' && --depth == 0)
        {
            return p + 1;
        }
        p++;
    }
    return e;
}

/* Past one value: a dictionary, array, string, name, number, reference "N G R" or keyword. */
const char *pdf_skip(const char *p, const char *e)
{
    p = pdf_ws(p, e);
    if (p >= e)
    {
        return e;
    }
    if (*p == '(')
    {
        return skip_string(p, e);
    }
    if (*p == '[' || (*p == '<' && p + 1 < e && p[1] == '<'))
    {
        int depth = 0;
        while (p < e)
        {
            if (*p == '(')
            {
                p = skip_string(p, e);
                continue;
            }
            if (*p == '[' || *p == ']')
            {
                depth += *p == '[' ? 1 : -1;
                p++;
            }
            else if (*p == '<' && p + 1 < e && p[1] == '<')
            {
                depth++;
                p += 2;
            }
            else if (*p == '>' && p + 1 < e && p[1] == '>')
            {
                depth--;
                p += 2;
            }
            else if (*p == '<')
            {
                while (p < e && *p != '>')
                {
                    p++;
                }
                p++;
            }
            else
            {
                p++;
            }
            if (depth == 0)
            {
                return p;
            }
        }
        return e;
    }
    if (*p == '<')
    {
        while (p < e && *p != '>')
        {
            p++;
        }
        return p < e ? p + 1 : e;
    }
    const char *q = p + 1;
    while (q < e && !is_ws((unsigned char)*q) && !is_delim(*q))
    {
        q++;
    }
    if (is_digit(*p) && pdf_ref(p, e) >= 0)
    {
        q = pdf_ws(q, e);
        while (q < e && is_digit(*q))
        {
            q++;
        }
        return pdf_ws(q, e) + 1;
    }
    return q;
}

/* The value of key (e.g. "/Type") in the dictionary at d, or NULL. */
const char *pdf_dict_get(const char *d, const char *e, const char *key)
{
    size_t kl = strlen(key);
    d = pdf_ws(d, e);
    if (d + 1 >= e || d[0] != '<' || d[1] != '<')
    {
        return NULL;
    }
    const char *p = d + 2;
    for (;;)
    {
        p = pdf_ws(p, e);
        if (p >= e || *p == '>')
        {
            return NULL;
        }
        const char *n = p;
        p = pdf_skip(p, e);
        if (*n == '/' && (size_t)(p - n) == kl && memcmp(n, key, kl) == 0)
        {
            return pdf_ws(p, e);
        }
        if (*n == '/')
        {
            p = pdf_skip(p, e);
        }
    }
}

/* The object number of the reference "N G R" at p, or -1. */
int pdf_ref(const char *p, const char *e)
{
    p = pdf_ws(p, e);
    int num = 0;
    const char *q = p;
    while (q < e && is_digit(*q))
    {
        num = num * 10 + (*q++ - '0');
    }
    if (q == p || q >= e || !is_ws((unsigned char)*q))
    {
        return -1;
    }
    const char *g = pdf_ws(q, e);
    q = g;
    while (q < e && is_digit(*q))
    {
        q++;
    }
    if (q == g)
    {
        return -1;
    }
    q = pdf_ws(q, e);
    if (q >= e || *q != 'R' || (q + 1 < e && !is_ws((unsigned char)q[1]) && !is_delim(q[1])))
    {
        return -1;
    }
    return num;
}

/* A number such as -12.5 (no locale involved). */
double pdf_number(const char *p, const char *e)
{
    double v = 0, scale = 0;
    int neg = 0;
    if (p == NULL)
    {
        return 0;
    }
    p = pdf_ws(p, e);
    if (p < e && (*p == '-' || *p == '+'))
    {
        neg = *p++ == '-';
    }
    for (; p < e && (is_digit(*p) || *p == '.'); p++)
    {
        if (*p == '.')
        {
            scale = 1;
        }
        else
        {
            v = v * 10 + (*p - '0');
            scale *= 10;
        }
    }
    if (scale > 1)
    {
        v /= scale;
    }
    return neg ? -v : v;
}

static int hexval(int c)
{
    if (is_digit(c))
    {
        return c - '0';
    }
    c |= 0x20;
    return c >= 'a' && c <= 'f' ? c - 'a' + 10 : -1;
}

/* The bytes of the literal (...) or hex <...> string at p, at most max; returns the count. */
int pdf_string(const char *p, const char *e, unsigned char *out, int max)
{
    int n = 0, depth = 0;
    if (p == NULL)
    {
        return 0;
    }
    p = pdf_ws(p, e);
    if (p < e && *p == '<')
    {
        int hi = -1;
        for (p++; p < e && *p != '>'; p++)
        {
            int v = hexval((unsigned char)*p);
            if (v < 0)
            {
                continue;
            }
            if (hi < 0)
            {
                hi = v;
            }
            else
            {
                if (n < max)
                {
                    out[n++] = (unsigned char)(hi * 16 + v);
                }
                hi = -1;
            }
        }
        if (hi >= 0 && n < max)
        {
            out[n++] = (unsigned char)(hi * 16);
        }
        return n;
    }
    if (p >= e || *p != '(')
    {
        return 0;
    }
    for (p++; p < e && n < max; p++)
    {
        int c = (unsigned char)*p;
        if (c == '(')
        {
            depth++;
        }
        else if (c == ')' && depth-- == 0)
        {
            break;
        }
        else if (c == '\\' && p + 1 < e)
        {
            c = (unsigned char)*++p;
            if (c >= '0' && c <= '7')
            {
                int v = 0, k = 0;
                for (; k < 3 && p < e && *p >= '0' && *p <= '7'; k++, p++)
                {
                    v = v * 8 + (*p - '0');
                }
                p--;
                c = v & 0xFF;
            }
            else if (c == '\r' || c == '\n')
            {
                if (c == '\r' && p + 1 < e && p[1] == '\n')
                {
                    p++;
                }
                continue;
            }
            else
            {
                const char *from = "nrtbf", *to = "\n\r\t\b\f";
                const char *f = strchr(from, c);
                c = f ? to[f - from] : c;
            }
        }
        out[n++] = (unsigned char)c;
    }
    return n;
}

/* The body of object num (after "obj"), or NULL. */
const char *pdf_obj(Doc *d, int num)
{
    if (num < 0 || num >= d->nobjs || d->objs[num] == 0)
    {
        return NULL;
    }
    return pdf_ws(d->data + d->objs[num], d->data + d->len);
}

/* p itself, or the object it refers to. */
const char *pdf_resolve(Doc *d, const char *p)
{
    int r = p ? pdf_ref(p, d->data + d->len) : -1;
    return r >= 0 ? pdf_obj(d, r) : p;
}

/* The value after the last occurrence of the name (the newest trailer's entry), or NULL. */
const char *pdf_last(Doc *d, const char *name)
{
    size_t nl = strlen(name);
    for (long i = d->len - (long)nl; i >= 0; i--)
    {
        if (memcmp(d->data + i, name, nl) == 0)
        {
            int c = (unsigned char)d->data[i + nl];
            if (is_ws(c) || is_delim(c))
            {
                return pdf_ws(d->data + i + nl, d->data + d->len);
            }
        }
    }
    return NULL;
}

static int index_objects(Doc *d)
{
    const char *s = d->data;
    for (long i = 1; i + 3 <= d->len; i++)
    {
        if (memcmp(s + i, "obj", 3) != 0 || !is_ws((unsigned char)s[i - 1]) || (i + 3 < d->len && !is_ws((unsigned char)s[i + 3]) && !is_delim(s[i + 3])))
        {
            continue;
        }
        long j = i - 1;
        while (j >= 0 && is_ws((unsigned char)s[j]))
        {
            j--;
        }
        long g = j;
        while (j >= 0 && is_digit(s[j]))
        {
            j--;
        }
        if (j == g || j < 0 || !is_ws((unsigned char)s[j]))
        {
            continue;
        }
        int gen = atoi(s + j + 1);
        while (j >= 0 && is_ws((unsigned char)s[j]))
        {
            j--;
        }
        long n = j;
        while (j >= 0 && is_digit(s[j]))
        {
            j--;
        }
        if (j == n || n - j > 7 || (j >= 0 && !is_ws((unsigned char)s[j]) && !is_delim(s[j])))
        {
            continue;
        }
        int num = atoi(s + j + 1);
        if (num >= d->nobjs)
        {
            int size = num + 64;
            d->objs = realloc(d->objs, size * sizeof(long));
            d->gens = realloc(d->gens, size * sizeof(int));
            memset(d->objs + d->nobjs, 0, (size - d->nobjs) * sizeof(long));
            d->nobjs = size;
        }
        d->objs[num] = i + 3;
        d->gens[num] = gen;
    }
    return d->nobjs > 0 ? 0 : -1;
}

/* Adds the pages under the page tree node num, in order; box is the inherited MediaBox. */
static int walk_pages(Doc *d, int num, const double *box, int depth)
{
    const char *e = d->data + d->len;
    const char *node = pdf_obj(d, num);
    if (node == NULL || depth > 32)
    {
        return -1;
    }
    double own[4];
    memcpy(own, box, sizeof(own));
    const char *mb = pdf_resolve(d, pdf_dict_get(node, e, "/MediaBox"));
    if (mb != NULL && *mb == '[')
    {
        const char *p = mb + 1;
        for (int k = 0; k < 4; k++)
        {
            own[k] = pdf_number(p, e);
            p = pdf_skip(p, e);
        }
    }
    const char *kids = pdf_resolve(d, pdf_dict_get(node, e, "/Kids"));
    if (kids == NULL)
    {
        d->pageObj = realloc(d->pageObj, (d->npages + 1) * sizeof(int));
        d->pageBox = realloc(d->pageBox, (d->npages + 1) * 4 * sizeof(double));
        d->pageObj[d->npages] = num;
        memcpy(d->pageBox + 4 * d->npages, own, sizeof(own));
        d->npages++;
        return 0;
    }
    if (*kids != '[')
    {
        return -1;
    }
    for (const char *p = pdf_ws(kids + 1, e); p < e && *p != ']'; p = pdf_ws(p, e))
    {
        int kid = pdf_ref(p, e);
        if (kid < 0 || walk_pages(d, kid, own, depth + 1) != 0)
        {
            return -1;
        }
        p = pdf_skip(p, e);
    }
    return 0;
}

/* Indexes the objects and the pages of d->data; reads the encryption entries. */
int pdf_load(Doc *d)
{
    const char *e = d->data + d->len;
    if (d->len < 8 || memmem(d->data, d->len < 1024 ? d->len : 1024, "%PDF-", 5) == NULL || index_objects(d) != 0)
    {
        return -1;
    }
    const char *root = pdf_last(d, "/Root");
    const char *catalog = root ? pdf_resolve(d, root) : NULL;
    const char *pages = catalog ? pdf_dict_get(catalog, e, "/Pages") : NULL;
    double none[4] = { 0, 0, 0, 0 };
    if (pages == NULL || walk_pages(d, pdf_ref(pages, e), none, 0) != 0)
    {
        return -1;
    }
    const char *enc = pdf_resolve(d, pdf_last(d, "/Encrypt"));
    if (enc != NULL)
    {
        const char *filter = pdf_dict_get(enc, e, "/Filter");
        const char *r = pdf_dict_get(enc, e, "/R");
        const char *id = pdf_last(d, "/ID");
        if (filter == NULL || strncmp(filter, "/Standard", 9) != 0 || r == NULL || pdf_number(r, e) != 2)
        {
            return -1;
        }
        d->encrypted = 1;
        d->P = (int)pdf_number(pdf_dict_get(enc, e, "/P"), e);
        pdf_string(pdf_dict_get(enc, e, "/O"), e, d->O, 32);
        pdf_string(pdf_dict_get(enc, e, "/U"), e, d->U, 32);
        d->idLen = id != NULL && *id == '[' ? pdf_string(id + 1, e, d->ID, 64) : 0;
    }
    return 0;
}
