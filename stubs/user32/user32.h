/* Stand-in for the Windows user32.dll on Linux: the Win32 types its functions take and what the
 * C files of this folder share. Each area of user32 has its own C file; all of them go into
 * libuser32.so, which Mono loads for "user32.dll" through a dllmap. Window handles (HWND) are
 * X window ids of this machine's X display, as under Mono's WinForms, whose Control.Handle is the
 * X window that Mono draws the control in. */
#ifndef USER32_H
#define USER32_H

#include <stdint.h>
#include <X11/Xlib.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint32_t UINT;
typedef uint16_t WCHAR;
typedef void *HWND;

typedef struct
{
    int32_t x;
    int32_t y;
} POINT;

#define FALSE 0
#define TRUE 1

/* The connection to the X display named by DISPLAY, opened at the first call; NULL without one. */
Display *user32_display(void);

/* Installs an X error handler that ignores errors, so a window that is gone makes a call fail
 * (as a stale handle does on Windows) instead of ending the process. Returns the old handler,
 * to be put back with XSetErrorHandler once the call's requests have been answered. */
XErrorHandler user32_ignore_errors(void);

/* Copies UTF-8 text into a UTF-16 buffer of size units, cut to size - 1 units and always ended
 * with 0. Returns the units written, without the 0. */
int user32_utf8_to_wide(const char *text, WCHAR *buffer, int size);

#endif
