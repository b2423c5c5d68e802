/* Stand-in for the native PDF library LorvoLor loads (LorvoLorPdf): declarations shared by its
 * three parts, pdfparse.c (reading a PDF file), pdfcrypt.c (the password check of the Standard
 * security handler, revision 2) and pdfnative.c (the exported functions). */
#ifndef PDFNATIVE_H
#define PDFNATIVE_H

#include <stdint.h>
#include <stddef.h>

#define EXPORT __attribute__((visibility("default")))

/* One recorded addition: a new annotation dictionary for a page, or a new field value. Its text
 * strings (at most 3) are kept apart so they can be encrypted when the document is written. */
typedef struct
{
    int page;          /* 1-based page of an annotation, 0 for a field value */
    int field;         /* object number of the field, for a field value */
    char *dict;        /* dictionary entries without the strings */
    const char *keys[3];
    unsigned char *vals[3];
    int lens[3];
    int nstr;
} Addition;

typedef struct
{
    char *path;
    char *data;        /* the file, with a 0 byte after it */
    long len;
    long *objs;        /* offset of each object's body (after "obj"), 0 when absent */
    int *gens;
    int nobjs;
    int npages;
    int *pageObj;      /* object number of each page */
    double *pageBox;   /* MediaBox of each page: x0 y0 x1 y1 */
    int encrypted;
    int needsPassword; /* the empty user password does not open it */
    int P;             /* permission bits */
    unsigned char O[32], U[32], ID[64];
    int idLen;
    unsigned char key[5];
    Addition *adds;
    int nadds;
} Doc;

/* pdfparse.c */
const char *pdf_ws(const char *p, const char *e);
const char *pdf_skip(const char *p, const char *e);
const char *pdf_dict_get(const char *d, const char *e, const char *key);
int pdf_ref(const char *p, const char *e);
double pdf_number(const char *p, const char *e);
int pdf_string(const char *p, const char *e, unsigned char *out, int max);
const char *pdf_obj(Doc *d, int num);
const char *pdf_resolve(Doc *d, const char *p);
const char *pdf_last(Doc *d, const char *name);
int pdf_load(Doc *d);

/* pdfcrypt.c */
int pdf_check_user(Doc *d, const unsigned char *pw, int len);
int pdf_check_owner(Doc *d, const unsigned char *pw, int len);
void pdf_crypt_string(Doc *d, int num, int gen, unsigned char *s, int len);

#endif
