/* Stand-in for Windows' gdi32.dll under Mono: answers GetDeviceCaps for the device capabilities
 * clsMTDForVATAPI asks (VERTRES, DESKTOPVERTRES, LOGPIXELSY) from the X display in DISPLAY.
 * Mono's own mapping of gdi32.dll (libgdiplus) lacks GetDeviceCaps. Built by test.sh:
 *   gcc -shared -fPIC -o libgdi32.so gdi32.c -lX11
 * and mapped with <dllmap dll="gdi32.dll" target="libgdi32.so"/> in BackEnd.dll.config. */
#include <X11/Xlib.h>

#define VERTRES 10
#define LOGPIXELSY 90
#define DESKTOPVERTRES 117

int GetDeviceCaps(void *hdc, int index)
{
    Display *display = XOpenDisplay(NULL);
    int result = 0;
    (void)hdc;
    if (display == NULL) return 0;
    int screen = DefaultScreen(display);
    switch (index) {
    case VERTRES:
    case DESKTOPVERTRES:
        result = DisplayHeight(display, screen);
        break;
    case LOGPIXELSY: /* dots per inch from the screen's height in pixels and millimetres */
        result = (int)(DisplayHeight(display, screen) * 25.4 / DisplayHeightMM(display, screen) + 0.5);
        break;
    }
    XCloseDisplay(display);
    return result;
}
