/* Stand-in for the Windows user32.dll on Linux, window area: windows of this machine's X display,
 * handles being X window ids. A top-level window is the one a program made for the desktop: the
 * child of the root window, or, where a window manager puts it into a frame of its own, the window
 * in that frame that the manager marks with WM_STATE. Its process and title come from the
 * properties its program sets on it. */
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include "user32.h"

#define GA_ROOT 2

/* The deepest mapped window under the screen point, as the X server sees it (the window of a
 * control under Mono's WinForms), or the root window (the desktop) if no other is there. */
HWND WindowFromPoint(POINT point)
{
    Display *display = user32_display();
    if (!display)
        return NULL;
    Window root = DefaultRootWindow(display), window = root, child;
    int x, y;
    XErrorHandler previous = user32_ignore_errors();
    while (XTranslateCoordinates(display, root, window, point.x, point.y, &x, &y, &child) && child != None)
        window = child;
    XSetErrorHandler(previous);
    return (HWND)window;
}

/* The window itself, or the first window below it, that carries WM_STATE; None if none does. */
static Window find_managed(Display *display, Window window, Atom wm_state)
{
    Atom type = None;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(display, window, wm_state, 0, 0, False, AnyPropertyType, &type, &format, &count, &after,
            &data) == Success && data)
        XFree(data);
    if (type != None)
        return window;

    Window root, parent, *children, found = None;
    unsigned int n;
    if (!XQueryTree(display, window, &root, &parent, &children, &n))
        return None;
    for (unsigned int i = 0; i < n && found == None; i++)
        found = find_managed(display, children[i], wm_state);
    if (children)
        XFree(children);
    return found;
}

/* GA_ROOT: the top-level window that holds the window (see above), found by climbing the X
 * parents up to the child of the root window. Other flags, the root window itself and windows that
 * are gone give NULL. */
HWND GetAncestor(HWND hwnd, UINT flags)
{
    Display *display = user32_display();
    if (!display || flags != GA_ROOT || !hwnd)
        return NULL;
    Window window = (Window)hwnd, result = None, root, parent, *children;
    unsigned int count;
    XErrorHandler previous = user32_ignore_errors();
    while (XQueryTree(display, window, &root, &parent, &children, &count))
    {
        if (children)
            XFree(children);
        if (parent == None)
            break;
        if (parent == root)
        {
            Window managed = find_managed(display, window, XInternAtom(display, "WM_STATE", False));
            result = managed != None ? managed : window;
            break;
        }
        window = parent;
    }
    XSetErrorHandler(previous);
    return (HWND)result;
}

/* The process id from the window's _NET_WM_PID, 0 where the program set none. X does not tell
 * which thread made a window, so the process id also stands for the thread (the id of a Linux
 * process's main thread). */
DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *process_id)
{
    Display *display = user32_display();
    DWORD pid = 0;
    if (display && hwnd)
    {
        Atom type;
        int format;
        unsigned long count, after;
        unsigned char *data = NULL;
        XErrorHandler previous = user32_ignore_errors();
        if (XGetWindowProperty(display, (Window)hwnd, XInternAtom(display, "_NET_WM_PID", False), 0, 1, False,
                XA_CARDINAL, &type, &format, &count, &after, &data) == Success && data)
        {
            /* Xlib hands 32-bit items over as longs. */
            if (type == XA_CARDINAL && format == 32 && count == 1)
                pid = (DWORD)*(unsigned long *)data;
            XFree(data);
        }
        XSetErrorHandler(previous);
    }
    if (process_id)
        *process_id = pid;
    return pid;
}

/* The window's title: _NET_WM_NAME (UTF-8), else WM_NAME in whatever encoding it was set in,
 * cut to max_count - 1 characters. Returns the characters copied, 0 for no title. */
int GetWindowTextW(HWND hwnd, WCHAR *buffer, int max_count)
{
    Display *display = user32_display();
    if (!buffer || max_count <= 0)
        return 0;
    buffer[0] = 0;
    if (!display || !hwnd)
        return 0;

    int length = 0;
    XTextProperty property;
    XErrorHandler previous = user32_ignore_errors();
    if (XGetTextProperty(display, (Window)hwnd, &property, XInternAtom(display, "_NET_WM_NAME", False))
        || XGetWMName(display, (Window)hwnd, &property))
    {
        char **list = NULL;
        int count = 0;
        if (Xutf8TextPropertyToTextList(display, &property, &list, &count) >= Success && count > 0)
            length = user32_utf8_to_wide(list[0], buffer, max_count);
        if (list)
            XFreeStringList(list);
        XFree(property.value);
    }
    XSetErrorHandler(previous);
    return length;
}

typedef struct
{
    int32_t left;
    int32_t top;
    int32_t right;
    int32_t bottom;
} RECT;

/* Where the window is on the screen (its X window's position on the root window, off the screen
 * too) and its size. FALSE for a window that is gone. */
BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    Display *display = user32_display();
    if (!display || !hwnd || !rect)
        return FALSE;
    XWindowAttributes attributes;
    Window child;
    int x = 0, y = 0;
    XErrorHandler previous = user32_ignore_errors();
    BOOL found = XGetWindowAttributes(display, (Window)hwnd, &attributes)
        && XTranslateCoordinates(display, (Window)hwnd, attributes.root, 0, 0, &x, &y, &child);
    XSync(display, False);
    XSetErrorHandler(previous);
    if (!found)
        return FALSE;
    rect->left = x;
    rect->top = y;
    rect->right = x + attributes.width;
    rect->bottom = y + attributes.height;
    return TRUE;
}
