/* Stand-in for the decryption side of the native PDF library LorvoLor loads (LorvoLorPdf): the
 * password checks of the PDF Standard security handler, revision 2 (40-bit RC4), with the MD5 and
 * RC4 they need, and the encryption of strings the library writes into such a document. */
#include <string.h>
#include "pdfnative.h"

static const unsigned char PAD[32] =
{
    0x28, 0xBF, 0x4E, 0x5E, 0x4E, 0x75, 0x8A, 0x41, 0x64, 0x00, 0x4E, 0x56, 0xFF, 0xFA, 0x01, 0x08,
    0x2E, 0x2E, 0x00, 0xB6, 0xD0, 0x68, 0x3E, 0x80, 0x2F, 0x0C, 0xA9, 0xFE, 0x64, 0x53, 0x69, 0x7A
};

/* MD5 (RFC 1321) of the concatenation of up to four parts. */
static void md5(const unsigned char *parts[], const size_t lens[], int nparts, unsigned char out[16])
{
    static const uint32_t K[64] =
    {
        0xd76aa478, 0xe8c7b756, 0x242070db, 0xc1bdceee, 0xf57c0faf, 0x4787c62a, 0xa8304613, 0xfd469501,
        0x698098d8, 0x8b44f7af, 0xffff5bb1, 0x895cd7be, 0x6b901122, 0xfd987193, 0xa679438e, 0x49b40821,
        0xf61e2562, 0xc040b340, 0x265e5a51, 0xe9b6c7aa, 0xd62f105d, 0x02441453, 0xd8a1e681, 0xe7d3fbc8,
        0x21e1cde6, 0xc33707d6, 0xf4d50d87, 0x455a14ed, 0xa9e3e905, 0xfcefa3f8, 0x676f02d9, 0x8d2a4c8a,
        0xfffa3942, 0x8771f681, 0x6d9d6122, 0xfde5380c, 0xa4beea44, 0x4bdecfa9, 0xf6bb4b60, 0xbebfbc70,
        0x289b7ec6, 0xeaa127fa, 0xd4ef3085, 0x04881d05, 0xd9d4d039, 0xe6db99e5, 0x1fa27cf8, 0xc4ac5665,
        0xf4292244, 0x432aff97, 0xab9423a7, 0xfc93a039, 0x655b59c3, 0x8f0ccc92, 0xffeff47d, 0x85845dd1,
        0x6fa87e4f, 0xfe2ce6e0, 0xa3014314, 0x4e0811a1, 0xf7537e82, 0xbd3af235, 0x2ad7d2bb, 0xeb86d391
    };
    static const int R[16] = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };
    unsigned char msg[256];
    size_t n = 0;
    for (int i = 0; i < nparts; i++)
    {
        memcpy(msg + n, parts[i], lens[i]);
        n += lens[i];
    }
    uint64_t bits = (uint64_t)n * 8;
    msg[n++] = 0x80;
    while (n % 64 != 56)
    {
        msg[n++] = 0;
    }
    for (int i = 0; i < 8; i++)
    {
        msg[n++] = (unsigned char)(bits >> (8 * i));
    }
    uint32_t h[4] = { 0x67452301, 0xefcdab89, 0x98badcfe, 0x10325476 };
    for (size_t off = 0; off < n; off += 64)
    {
        uint32_t w[16], a = h[0], b = h[1], c = h[2], d = h[3];
        for (int i = 0; i < 16; i++)
        {
            w[i] = msg[off + 4 * i] | msg[off + 4 * i + 1] << 8 | msg[off + 4 * i + 2] << 16 | (uint32_t)msg[off + 4 * i + 3] << 24;
        }
        for (int i = 0; i < 64; i++)
        {
            uint32_t f;
            int g;
            if (i < 16)
            {
                f = (b & c) | (~b & d);
                g = i;
            }
            else if (i < 32)
            {
                f = (d & b) | (~d & c);
                g = (5 * i + 1) % 16;
            }
            else if (i < 48)
            {
                f = b ^ c ^ d;
                g = (3 * i + 5) % 16;
            }
            else
            {
                f = c ^ (b | ~d);
                g = (7 * i) % 16;
            }
            uint32_t t = d;
            int s = R[(i / 16) * 4 + i % 4];
            d = c;
            c = b;
            f += a + K[i] + w[g];
            b += (f << s) | (f >> (32 - s));
            a = t;
        }
        h[0] += a;
        h[1] += b;
        h[2] += c;
        h[3] += d;
    }
    for (int i = 0; i < 16; i++)
    {
        out[i] = (unsigned char)(h[i / 4] >> (8 * (i % 4)));
    }
}

static void rc4(const unsigned char *key, int keylen, const unsigned char *in, unsigned char *out, int len)
{
    unsigned char S[256];
    int i, j = 0;
    for (i = 0; i < 256; i++)
    {
        S[i] = (unsigned char)i;
    }
    for (i = 0; i < 256; i++)
    {
        j = (j + S[i] + key[i % keylen]) & 255;
        unsigned char t = S[i];
        S[i] = S[j];
        S[j] = t;
    }
    i = j = 0;
    for (int k = 0; k < len; k++)
    {
        i = (i + 1) & 255;
        j = (j + S[i]) & 255;
        unsigned char t = S[i];
        S[i] = S[j];
        S[j] = t;
        out[k] = in[k] ^ S[(S[i] + S[j]) & 255];
    }
}

static void pad_password(const unsigned char *pw, int len, unsigned char out[32])
{
    if (len > 32)
    {
        len = 32;
    }
    memcpy(out, pw, len);
    memcpy(out + len, PAD, 32 - len);
}

/* Algorithms 2 and 4 of the PDF reference: does pw open the document? Keeps the key if so. */
int pdf_check_user(Doc *d, const unsigned char *pw, int len)
{
    unsigned char padded[32], p[4], digest[16], u[32];
    pad_password(pw, len, padded);
    for (int i = 0; i < 4; i++)
    {
        p[i] = (unsigned char)((unsigned)d->P >> (8 * i));
    }
    const unsigned char *parts[4] = { padded, d->O, p, d->ID };
    size_t lens[4] = { 32, 32, 4, (size_t)d->idLen };
    md5(parts, lens, 4, digest);
    rc4(digest, 5, PAD, u, 32);
    if (memcmp(u, d->U, 32) != 0)
    {
        return 0;
    }
    memcpy(d->key, digest, 5);
    return 1;
}

/* Algorithm 7: the owner password gives the user password back from /O. */
int pdf_check_owner(Doc *d, const unsigned char *pw, int len)
{
    unsigned char padded[32], digest[16], user[32];
    pad_password(pw, len, padded);
    const unsigned char *parts[1] = { padded };
    size_t lens[1] = { 32 };
    md5(parts, lens, 1, digest);
    rc4(digest, 5, d->O, user, 32);
    return pdf_check_user(d, user, 32);
}

/* Algorithm 1: encrypts (or decrypts) a string of object num, gen in place. */
void pdf_crypt_string(Doc *d, int num, int gen, unsigned char *s, int len)
{
    unsigned char k[10], digest[16];
    memcpy(k, d->key, 5);
    k[5] = (unsigned char)num;
    k[6] = (unsigned char)(num >> 8);
    k[7] = (unsigned char)(num >> 16);
    k[8] = (unsigned char)gen;
    k[9] = (unsigned char)(gen >> 8);
    const unsigned char *parts[1] = { k };
    size_t lens[1] = { 10 };
    md5(parts, lens, 1, digest);
    rc4(digest, 10, s, s, len);
}
