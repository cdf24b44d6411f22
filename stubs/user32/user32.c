/* Stands in for user32.dll's GetCursorPos in the Linux configuration (README, "Stand-ins"): the
 * flyout places itself at the pointer when the tray icon has no place, and here the pointer is
 * the X server's, read with XQueryPointer on the root window of $DISPLAY. Built by build.sh into
 * libuser32.dll.so, the name DllImport("user32.dll") looks for on Linux. Only GetCursorPos: the
 * other user32 calls are made by code that the Linux configuration replaces or that catches the
 * missing entry point. */
#include <X11/Xlib.h>

typedef struct { int x, y; } POINT;

/* Like Windows: nonzero with the pointer's screen position, zero (the point left as it was)
 * when it can't be read. */
int GetCursorPos(POINT *point)
{
    Display *display = XOpenDisplay(NULL);
    if (!display || !point) { if (display) XCloseDisplay(display); return 0; }
    Window root, child;
    int x, y, wx, wy;
    unsigned int mask;
    int ok = XQueryPointer(display, DefaultRootWindow(display), &root, &child, &x, &y, &wx, &wy, &mask);
    XCloseDisplay(display);
    if (!ok) return 0;
    point->x = x;
    point->y = y;
    return 1;
}
