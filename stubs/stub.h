/* Shared by the stand-ins in this folder: the layout of a kernel32 global
 * memory block, and text recoding between UTF-16LE (the helper's strings)
 * and UTF-8 (files, stderr, stdin). */
#include <iconv.h>
#include <stdint.h>
#include <stdlib.h>

struct global { size_t size; unsigned char bytes[]; };

/* len bytes of text in encoding `from`, as a new NUL-ended buffer in `to`;
 * *outlen (when given) gets its length in bytes. */
static char *recode(const char *to, const char *from, const void *in, size_t len, size_t *outlen)
{
    size_t room = len * 4, left = room;
    char *out = calloc(room + 4, 1), *o = out, *i = (char *)in;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &i, &len, &o, &left);
    iconv_close(cd);
    if (outlen) *outlen = room - left;
    return out;
}

/* The length of a NUL-ended UTF-16 string, in code units. */
static size_t units(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    return n;
}

/* A NUL-ended UTF-16 string as new UTF-8 text. */
static char *utf8(const uint16_t *s) { return recode("UTF-8", "UTF-16LE", s, units(s) * 2, NULL); }
