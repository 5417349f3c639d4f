/* Test helper, not the app: kernel32's MoveFileEx for the app's tests on Linux, which the app
   calls to replace its list files. It is rename(2) (which replaces the target in one step) with
   the UTF-16 names turned into UTF-8; errno is the error the app's SetLastError import reads. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

static char *utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *at = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *at++ = c;
        else if (c < 0x800) { *at++ = 0xC0 | c >> 6; *at++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *at++ = 0xE0 | c >> 12; *at++ = 0x80 | (c >> 6 & 0x3F); *at++ = 0x80 | (c & 0x3F); }
        else { *at++ = 0xF0 | c >> 18; *at++ = 0x80 | (c >> 12 & 0x3F); *at++ = 0x80 | (c >> 6 & 0x3F); *at++ = 0x80 | (c & 0x3F); }
    }
    *at = 0;
    return out;
}

int MoveFileEx(const uint16_t *existing, const uint16_t *replacement, int flags)
{
    char *from = utf8(existing), *to = utf8(replacement);
    int moved = rename(from, to) == 0;
    free(from);
    free(to);
    return moved;
}
