/* Stand-in for Windows' user32.dll, done over X11 (Xlib): the six functions that the launcher
 * imports, with their Win32 shapes (BOOL as int, HWND as the X window id). Mono loads it as
 * libuser32.so from the exe's folder. Top-level windows are the root window's children, as under
 * Xvfb with no window manager. */
#include <X11/Xlib.h>
#include <stdint.h>

typedef int (*EnumWindowsProc)(Window hwnd, void *lparam);

static int ignore_error(Display *d, XErrorEvent *e) { return 0; } /* a window may go away meanwhile */

static Display *display(void)
{
    static Display *d;
    if (!d) { d = XOpenDisplay(NULL); XSetErrorHandler(ignore_error); }
    return d;
}

int EnumWindows(EnumWindowsProc f, void *lparam)
{
    Display *d = display();
    Window root, parent, *children;
    unsigned int n, i;
    if (!d || !XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n)) return 0;
    for (i = 0; i < n && f(children[i], lparam); i++) ;
    if (children) XFree(children);
    return 1;
}

int GetWindowText(Window h, uint16_t *s, int n)
{
    char *name = NULL;
    int len = 0;
    if (n > 0 && XFetchName(display(), h, &name) && name)
        for (; name[len] && len < n - 1; len++) s[len] = (unsigned char)name[len];
    if (name) XFree(name);
    if (n > 0) s[len] = 0;
    return len;
}

int IsWindowVisible(Window h)
{
    XWindowAttributes a;
    return XGetWindowAttributes(display(), h, &a) && a.map_state == IsViewable;
}

int ShowWindow(Window h, int cmd)
{
    int was = IsWindowVisible(h);
    XMapRaised(display(), h);
    XFlush(display());
    return was;
}

int SetForegroundWindow(Window h)
{
    XRaiseWindow(display(), h);
    XSetInputFocus(display(), h, RevertToParent, CurrentTime);
    XFlush(display());
    return 1;
}

int SetProcessDPIAware(void) { return 1; }
