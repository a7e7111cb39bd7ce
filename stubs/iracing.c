/* Stand-in for the iRacing simulator, built as iRacingSim64DX11.exe: an X11 window of the size it
 * is given (iRacingSim64DX11.exe WIDTH HEIGHT), _NET_WM_PID set, showing a fixed picture (a white
 * middle half on black, so that a crop shows). It prints its window id once drawn and runs until
 * killed. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int main(int argc, char **argv) {
    Display *display = XOpenDisplay(NULL);
    if (argc != 3 || !display) {
        fprintf(stderr, "usage: iRacingSim64DX11.exe WIDTH HEIGHT (with an X display)\n");
        return 1;
    }
    int width = atoi(argv[1]), height = atoi(argv[2]), screen = DefaultScreen(display);
    Window window = XCreateSimpleWindow(display, RootWindow(display, screen), 0, 0, width, height, 0,
        BlackPixel(display, screen), BlackPixel(display, screen));
    long pid = getpid();
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32,
        PropModeReplace, (unsigned char *) &pid, 1);
    XSelectInput(display, window, ExposureMask);
    XMapWindow(display, window);
    GC gc = XCreateGC(display, window, 0, NULL);
    XSetForeground(display, gc, WhitePixel(display, screen));
    for (int shown = 0;;) {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type != Expose) continue;
        XFillRectangle(display, window, gc, width / 4, 0, width / 2, height);
        XSync(display, False);
        if (!shown++) {
            printf("%lu\n", window);
            fflush(stdout);
        }
    }
}
