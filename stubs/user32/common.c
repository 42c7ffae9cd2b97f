/* Stand-in for the Windows user32.dll on Linux: the X display connection and the text conversion
 * that the areas of this stand-in share (see user32.h). */
#include <pthread.h>
#include "user32.h"

static Display *display;
static pthread_once_t display_once = PTHREAD_ONCE_INIT;

static void open_display(void)
{
    display = XOpenDisplay(NULL);
}

Display *user32_display(void)
{
    pthread_once(&display_once, open_display);
    return display;
}

static int ignore_error(Display *failed_display, XErrorEvent *error)
{
    (void)failed_display;
    (void)error;
    return 0;
}

XErrorHandler user32_ignore_errors(void)
{
    return XSetErrorHandler(ignore_error);
}

int user32_utf8_to_wide(const char *text, WCHAR *buffer, int size)
{
    const unsigned char *p = (const unsigned char *)text;
    int count = 0;
    while (*p)
    {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra)
            c &= 0x3F >> extra;
        for (; extra > 0 && (*p & 0xC0) == 0x80; extra--)
            c = (c << 6) | (*p++ & 0x3F);

        /* Characters past U+FFFF take a surrogate pair, which is never split. */
        int units = c >= 0x10000 ? 2 : 1;
        if (count + units > size - 1)
            break;
        if (units == 2)
        {
            c -= 0x10000;
            buffer[count++] = (WCHAR)(0xD800 | (c >> 10));
            buffer[count++] = (WCHAR)(0xDC00 | (c & 0x3FF));
        }
        else
            buffer[count++] = (WCHAR)c;
    }
    buffer[count] = 0;
    return count;
}
