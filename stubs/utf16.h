/* Conversions between the UTF-16 strings of CharSet.Unicode imports and UTF-8 paths, shared by the native stand-ins. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* UTF-16 as Mono passes it for CharSet.Unicode, to a new UTF-8 string. */
static inline char *Utf8(const uint16_t *text)
{
    size_t length = 0, used = 0;
    while (text[length]) length++;
    char *result = malloc(length * 3 + 1);
    if (!result) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) result[used++] = (char)c;
        else if (c < 0x800) { result[used++] = (char)(0xC0 | c >> 6); result[used++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { result[used++] = (char)(0xE0 | c >> 12); result[used++] = (char)(0x80 | (c >> 6 & 0x3F)); result[used++] = (char)(0x80 | (c & 0x3F)); }
        else { result[used++] = (char)(0xF0 | c >> 18); result[used++] = (char)(0x80 | (c >> 12 & 0x3F)); result[used++] = (char)(0x80 | (c >> 6 & 0x3F)); result[used++] = (char)(0x80 | (c & 0x3F)); }
    }
    result[used] = 0;
    return result;
}

/* UTF-8 to a new UTF-16 string, allocated with malloc so that Marshal.FreeCoTaskMem frees it under Mono. */
static inline uint16_t *Utf16(const char *text)
{
    size_t length = strlen(text), used = 0;
    uint16_t *result = malloc((length + 1) * sizeof(uint16_t));
    if (!result) return NULL;
    for (size_t i = 0; i < length; ) {
        unsigned char b = (unsigned char)text[i];
        uint32_t c; int extra = b < 0x80 ? 0 : b < 0xE0 ? 1 : b < 0xF0 ? 2 : 3;
        c = extra == 0 ? b : extra == 1 ? b & 0x1F : extra == 2 ? b & 0x0F : b & 0x07;
        for (i++; extra > 0 && i < length; extra--, i++) c = c << 6 | ((unsigned char)text[i] & 0x3F);
        if (c >= 0x10000) { result[used++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10)); result[used++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
        else result[used++] = (uint16_t)c;
    }
    result[used] = 0;
    return result;
}
