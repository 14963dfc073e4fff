/* Stand-in for the Windows library user32.dll: MessageBoxW writes the caption and the text to
   standard error (UTF-16 in, UTF-8 out) and returns 1, the OK button. */
#include <stdint.h>
#include <stdio.h>

static void write_utf8(const uint16_t *text) {
    for (; *text; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) fputc(c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

int MessageBoxW(intptr_t owner, const uint16_t *text, const uint16_t *caption, uint32_t type) {
    write_utf8(caption);
    fputs(": ", stderr);
    write_utf8(text);
    fputc('\n', stderr);
    fflush(stderr);
    return 1;
}
