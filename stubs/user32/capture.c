/* Stand-in for the Windows user32.dll on Linux, capture and DPI area: a window printed into a
 * device context, and the thread's DPI awareness. */
#include <dlfcn.h>
#include <X11/Xutil.h>
#include "user32.h"

typedef void *HDC;
typedef void *DPI_AWARENESS_CONTEXT;

/* GDI+ as Mono's System.Drawing runs it (libgdiplus), where the device context that
 * Graphics.GetHdc hands out is the GDI+ graphics object itself, which takes no drawing while its
 * device context is out: it is handed back for the drawing and taken again. */
typedef int (*CreateBitmapFromScan0)(int width, int height, int stride, int format, unsigned char *scan0, void **bitmap);
typedef int (*DrawImageI)(void *graphics, void *image, int x, int y);
typedef int (*DisposeImage)(void *image);
typedef int (*ReleaseDC)(void *graphics, HDC hdc);
typedef int (*GetDC)(void *graphics, HDC *hdc);
#define PIXEL_FORMAT_32BPP_ARGB 0x0026200A

/* Draws what the X server holds of the window into the graphics object behind the device context.
 * The flags (PW_RENDERFULLCONTENT) change nothing here. X keeps no pixels of a window that is not
 * on the screen, so a window that is unmapped or placed outside the screen cannot be printed:
 * FALSE, as for a window that is gone. */
BOOL PrintWindow(HWND hwnd, HDC hdc, UINT flags)
{
    (void)flags;
    Display *display = user32_display();
    if (!display || !hwnd || !hdc)
        return FALSE;

    XWindowAttributes attributes;
    XImage *image = NULL;
    XErrorHandler previous = user32_ignore_errors();
    if (XGetWindowAttributes(display, (Window)hwnd, &attributes) && attributes.map_state == IsViewable)
        image = XGetImage(display, (Window)hwnd, 0, 0, attributes.width, attributes.height, AllPlanes, ZPixmap);
    XSync(display, False);
    XSetErrorHandler(previous);
    if (!image)
        return FALSE;

    BOOL printed = FALSE;
    void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY);
    if (gdiplus && image->bits_per_pixel == 32)
    {
        /* The byte above the 24 colour bits is padding in X; a window is opaque. */
        for (int y = 0; y < image->height; y++)
            for (int x = 0; x < image->width; x++)
                image->data[y * image->bytes_per_line + x * 4 + 3] = (char)0xFF;
        CreateBitmapFromScan0 create = (CreateBitmapFromScan0)dlsym(gdiplus, "GdipCreateBitmapFromScan0");
        DrawImageI draw = (DrawImageI)dlsym(gdiplus, "GdipDrawImageI");
        DisposeImage dispose = (DisposeImage)dlsym(gdiplus, "GdipDisposeImage");
        ReleaseDC release_dc = (ReleaseDC)dlsym(gdiplus, "GdipReleaseDC");
        GetDC get_dc = (GetDC)dlsym(gdiplus, "GdipGetDC");
        void *bitmap = NULL;
        HDC again = NULL;
        if (create && draw && dispose && release_dc && get_dc
            && create(image->width, image->height, image->bytes_per_line, PIXEL_FORMAT_32BPP_ARGB, (unsigned char *)image->data, &bitmap) == 0)
        {
            if (release_dc(hdc, hdc) == 0)
            {
                printed = draw(hdc, bitmap, 0, 0) == 0;
                get_dc(hdc, &again);
            }
            dispose(bitmap);
        }
    }
    if (gdiplus)
        dlclose(gdiplus);
    XDestroyImage(image);
    return printed;
}

/* X draws every window at the display's resolution and scales nothing per thread, so this only
 * keeps the thread's choice and hands back the one before it (at first DPI_AWARENESS_CONTEXT_UNAWARE,
 * -1). The defined contexts are -1 to -5; another value gives NULL, as on Windows. */
static __thread intptr_t thread_dpi_context = -1;

DPI_AWARENESS_CONTEXT SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT context)
{
    intptr_t value = (intptr_t)context;
    if (value < -5 || value > -1)
        return NULL;
    intptr_t previous = thread_dpi_context;
    thread_dpi_context = value;
    return (DPI_AWARENESS_CONTEXT)previous;
}
