/*
 * Stand-in for scrcpy.exe, the Android screen mirror, on X11. The phone is a device this machine
 * lacks, so the window shows the phone's serial instead of its screen. It reads --serial= and
 * --window-title=, asks the adb named in the environment variable ADB (`devices`) whether that
 * serial is online and exits with 1 when it is not; else it opens a window with that title (and
 * _NET_WM_PID, WM_CLASS) until the window is closed. Built as a native scrcpy.exe so that its
 * process is named scrcpy, as the program expects of the real one.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static int Online(const char *serial)
{
    char command[4096], line[1024], name[512], state[64], magic[2] = { 0, 0 };
    const char *adb = getenv("ADB");
    FILE *file;
    int online = 0;
    if (!adb || !*adb || !(file = fopen(adb, "rb"))) return 0;
    fread(magic, 1, 2, file);
    fclose(file);
    /* A managed adb.exe runs under mono; a native one runs as it is. */
    snprintf(command, sizeof command, "%s'%s' devices", magic[0] == 'M' && magic[1] == 'Z' ? "mono " : "", adb);
    if (!(file = popen(command, "r"))) return 0;
    while (fgets(line, sizeof line, file))
        if (sscanf(line, "%511s %63s", name, state) == 2 && strcmp(name, serial) == 0 && strcmp(state, "device") == 0) online = 1;
    pclose(file);
    return online;
}

int main(int argc, char **argv)
{
    const char *serial = "", *title = "scrcpy";
    Display *display;
    Window window;
    XEvent event;
    XClassHint hint = { "scrcpy", "scrcpy" };
    Atom closing;
    long pid = getpid();
    int index;
    for (index = 1; index < argc; index++) {
        if (strncmp(argv[index], "--serial=", 9) == 0) serial = argv[index] + 9;
        if (strncmp(argv[index], "--window-title=", 15) == 0) title = argv[index] + 15;
    }
    if (!Online(serial)) { fprintf(stderr, "ERROR: Could not find any ADB device %s\n", serial); return 1; }
    if (!(display = XOpenDisplay(NULL))) { fprintf(stderr, "ERROR: Could not open the display\n"); return 1; }
    window = XCreateSimpleWindow(display, DefaultRootWindow(display), 40, 40, 360, 780, 0,
        BlackPixel(display, 0), WhitePixel(display, 0));
    XStoreName(display, window, title);
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_NAME", False), XInternAtom(display, "UTF8_STRING", False),
        8, PropModeReplace, (unsigned char *)title, strlen(title));
    XChangeProperty(display, window, XInternAtom(display, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
    XSetClassHint(display, window, &hint);
    closing = XInternAtom(display, "WM_DELETE_WINDOW", False);
    XSetWMProtocols(display, window, &closing, 1);
    XSelectInput(display, window, ExposureMask);
    XMapWindow(display, window);
    printf("INFO: Device: %s\n", serial);
    fflush(stdout);
    for (;;) {
        XNextEvent(display, &event);
        if (event.type == Expose)
            XDrawString(display, window, DefaultGC(display, 0), 20, 40, serial, strlen(serial));
        if (event.type == ClientMessage && (Atom)event.xclient.data.l[0] == closing) break;
    }
    XCloseDisplay(display);
    return 0;
}
