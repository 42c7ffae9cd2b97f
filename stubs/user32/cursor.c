/* Stand-in for the Windows user32.dll on Linux, cursor area: the mouse pointer of this machine's
 * X display. */
#include "user32.h"

/* The pointer position in screen coordinates (relative to the X root window). */
BOOL GetCursorPos(POINT *point)
{
    Display *display = user32_display();
    Window root, child;
    int root_x, root_y, x, y;
    unsigned int mask;
    if (!display || !point
        || !XQueryPointer(display, DefaultRootWindow(display), &root, &child, &root_x, &root_y, &x, &y, &mask))
        return FALSE;
    point->x = root_x;
    point->y = root_y;
    return TRUE;
}
