/* Stand-in for the C runtime's _vsnwprintf (msvcrt.dll on Windows), which Linux's libc lacks. It
   writes 2-byte characters and reads each argument from an 8-byte slot, as a 64-bit Windows va_list
   holds them. It handles %s (a 2-byte string), %c, %d, %i, %u, %x and %%. It returns the count of
   characters written; output that exactly fills count gets no terminator, and output that does not
   fit is cut at count and gives -1. */
#include <stdint.h>
#include <stdio.h>

#define PUT(c) (n < count ? buf[n] = (c) : 0, n++)

int _vsnwprintf(uint16_t *buf, unsigned count, const uint16_t *fmt, const int64_t *args)
{
    unsigned n = 0;
    char digits[16];
    for (; *fmt; fmt++) {
        if (*fmt != '%' || !fmt[1]) {
            PUT(*fmt);
            continue;
        }
        switch (*++fmt) {
        case 's':
            for (const uint16_t *s = (const uint16_t *)*args++; *s; s++)
                PUT(*s);
            break;
        case 'c':
            PUT((uint16_t)*args++);
            break;
        case 'd': case 'i': case 'u': case 'x':
            snprintf(digits, sizeof digits, *fmt == 'x' ? "%x" : *fmt == 'u' ? "%u" : "%d", (unsigned)*args++);
            for (char *d = digits; *d; d++)
                PUT(*d);
            break;
        default:
            PUT(*fmt);
        }
    }
    if (n > count)
        return -1;
    if (n < count)
        buf[n] = 0;
    return n;
}
