/*
 * Stand-in for Windows' window manager and DWM (user32.dll and dwmapi.dll) on X11, for PhoneStage
 * under Mono on Linux. The build makes libuser32.so and libdwmapi.so of this file beside
 * PhoneStage.exe, where Mono looks for the two DLLs. A window handle is an X window id and the
 * top-level windows are the children of the root window. It holds only the functions that
 * src/WindowSource.cs declares. The DWM thumbnail renderer is not rebuilt: a thumbnail is
 * registered and checked against its source window, never drawn.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

#define E_INVALIDARG ((int)0x80070057)

typedef int (*WindowCallback)(intptr_t handle, intptr_t data);
typedef struct { int left, top, right, bottom; } Rect;

static pthread_mutex_t lock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static Display *display;
static XErrorHandler previous;
static int failed;
static struct { intptr_t id; Window source; } thumbnails[64];
static intptr_t lastThumbnail;

/* X errors on this library's own connection only mark the call as failed; others go on to the
 * handler that was there before (Mono's). */
static int OnError(Display *from, XErrorEvent *error)
{
    if (from == display) { failed = 1; return 0; }
    return previous ? previous(from, error) : 0;
}

static Display *Begin(void)
{
    pthread_mutex_lock(&lock);
    if (!display && (display = XOpenDisplay(NULL)) != NULL) previous = XSetErrorHandler(OnError);
    failed = 0;
    return display;
}

static int End(int result) { pthread_mutex_unlock(&lock); return result; }

static int Attributes(Window window, XWindowAttributes *attributes)
{
    return XGetWindowAttributes(display, window, attributes) && !failed;
}

static int Alive(Window window)
{
    XWindowAttributes attributes;
    return Begin() ? End(Attributes(window, &attributes)) : End(0);
}

static unsigned char *Property(Window window, const char *name, Atom *type, unsigned long *count)
{
    int format; unsigned long after; unsigned char *data = NULL;
    if (XGetWindowProperty(display, window, XInternAtom(display, name, False), 0, 65536, False, AnyPropertyType,
            type, &format, count, &after, &data) != Success || failed || *type == None) {
        if (data) XFree(data);
        return NULL;
    }
    return data;
}

static int HasState(Window window, const char *name)
{
    Atom type, wanted = XInternAtom(display, name, False);
    unsigned long count, index;
    int found = 0;
    long *states = (long *)Property(window, "_NET_WM_STATE", &type, &count);
    for (index = 0; states && index < count; index++) found |= states[index] == (long)wanted;
    if (states) XFree(states);
    return found;
}

/* Copies UTF-8 (or Latin-1) text into a UTF-16 buffer of capacity units, terminator included. */
static int CopyText(const unsigned char *text, unsigned long length, int latin1, uint16_t *buffer, int capacity)
{
    int used = 0;
    unsigned long index = 0;
    if (!buffer || capacity <= 0) return 0;
    while (text && index < length && text[index]) {
        unsigned int code = text[index++], extra = 0;
        if (!latin1 && code >= 0xC0) { extra = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : 1; code &= 0x3F >> extra; }
        for (; extra > 0 && index < length; extra--) code = code << 6 | (text[index++] & 0x3F);
        if (used + (code >= 0x10000 ? 2 : 1) > capacity - 1) break;
        if (code >= 0x10000) { code -= 0x10000; buffer[used++] = 0xD800 | code >> 10; code = 0xDC00 | (code & 0x3FF); }
        buffer[used++] = code;
    }
    buffer[used] = 0;
    return used;
}

static int Enumerate(Window parent, int descendants, WindowCallback callback, intptr_t data)
{
    Window *list = NULL, *children, unused;
    unsigned int count, index, total = 0, done = 0;
    if (!Begin()) return End(0);
    if (!parent) parent = DefaultRootWindow(display);
    for (list = malloc(sizeof(Window)), list[total++] = parent; done < total; done++) {
        if (!XQueryTree(display, list[done], &unused, &unused, &children, &count) || failed) continue;
        list = realloc(list, sizeof(Window) * (total + count));
        for (index = count; index-- > 0;) list[total++] = children[index];   /* top of the stack first */
        if (children) XFree(children);
        if (!descendants) break;
    }
    End(0);
    for (index = 1; index < total && callback(list[index], data); index++) { }
    free(list);
    return 1;
}

int EnumWindows(WindowCallback callback, intptr_t data) { return Enumerate(0, 0, callback, data); }

int EnumChildWindows(Window parent, WindowCallback callback, intptr_t data) { return Enumerate(parent, 1, callback, data); }

int IsWindowVisible(Window window)
{
    XWindowAttributes attributes;
    return Begin() ? End(Attributes(window, &attributes) && attributes.map_state == IsViewable) : End(0);
}

int IsIconic(Window window)
{
    Atom type; unsigned long count; long *state;
    int iconic;
    if (!Begin()) return End(0);
    state = (long *)Property(window, "WM_STATE", &type, &count);
    iconic = state && count > 0 && state[0] == IconicState;
    if (state) XFree(state);
    return End(iconic || HasState(window, "_NET_WM_STATE_HIDDEN"));
}

int IsZoomed(Window window)
{
    return Begin() ? End(HasState(window, "_NET_WM_STATE_MAXIMIZED_VERT") && HasState(window, "_NET_WM_STATE_MAXIMIZED_HORZ")) : End(0);
}

int GetWindowText(Window window, uint16_t *buffer, int capacity)
{
    Atom type; unsigned long count; unsigned char *text;
    int length;
    if (buffer && capacity > 0) buffer[0] = 0;
    if (!Begin()) return End(0);
    if (!(text = Property(window, "_NET_WM_NAME", &type, &count))) text = Property(window, "WM_NAME", &type, &count);
    length = CopyText(text, text ? count : 0, text && type == XA_STRING, buffer, capacity);
    if (text) XFree(text);
    return End(length);
}

int GetClassName(Window window, uint16_t *buffer, int capacity)
{
    XClassHint hint = { NULL, NULL };
    int length = 0;
    if (buffer && capacity > 0) buffer[0] = 0;
    if (!Begin()) return End(0);
    if (XGetClassHint(display, window, &hint) && !failed) length = CopyText((unsigned char *)hint.res_class, (unsigned long)-1, 1, buffer, capacity);
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    return End(length);
}

/* The owner is _NET_WM_PID, else the X-Resource extension's pid of the client that made it. */
uint32_t GetWindowThreadProcessId(Window window, uint32_t *id)
{
    XWindowAttributes attributes;
    XResClientIdSpec spec = { window, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *values = NULL;
    long found = 0, index;
    pid_t owner;
    Atom type; unsigned long count; long *pid;
    *id = 0;
    if (!Begin() || !Attributes(window, &attributes)) return End(0);
    if ((pid = (long *)Property(window, "_NET_WM_PID", &type, &count)) != NULL && count > 0) *id = (uint32_t)pid[0];
    if (pid) XFree(pid);
    if (*id == 0 && XResQueryClientIds(display, 1, &spec, &found, &values) == Success && !failed)
        for (index = 0; index < found && *id == 0; index++) owner = XResGetClientPid(&values[index]), *id = owner > 0 ? (uint32_t)owner : 0;
    if (values) XResClientIdsDestroy(found, values);
    return End(1);
}

int GetWindowRect(Window window, Rect *rect)
{
    XWindowAttributes attributes;
    Window child;
    int x, y;
    if (!Begin() || !Attributes(window, &attributes) ||
        !XTranslateCoordinates(display, window, attributes.root, 0, 0, &x, &y, &child) || failed) return End(0);
    rect->left = x - attributes.border_width; rect->top = y - attributes.border_width;
    rect->right = x + attributes.width + attributes.border_width; rect->bottom = y + attributes.height + attributes.border_width;
    return End(1);
}

int GetClientRect(Window window, Rect *rect)
{
    XWindowAttributes attributes;
    if (!Begin() || !Attributes(window, &attributes)) return End(0);
    rect->left = rect->top = 0; rect->right = attributes.width; rect->bottom = attributes.height;
    return End(1);
}

uint32_t GetDpiForWindow(Window window) { return 96; }

int SetProcessDPIAware(void) { return 1; }

/* The flags that WindowSource.cs passes keep the z-order and the activation as they are. */
int SetWindowPos(Window window, Window insertAfter, int x, int y, int width, int height, uint32_t flags)
{
    if (!Begin() || width <= 0 || height <= 0) return End(0);
    XMoveResizeWindow(display, window, x, y, width, height);
    XSync(display, False);
    return End(!failed);
}

int DwmGetWindowAttribute(Window window, int attribute, int *value, int size)
{
    *value = 0;
    return 0;
}

int DwmRegisterThumbnail(Window target, Window source, intptr_t *thumbnail)
{
    int index;
    *thumbnail = 0;
    if (!Alive(target) || !Alive(source)) return E_INVALIDARG;
    for (index = 0; index < 64; index++)
        if (thumbnails[index].id == 0) {
            thumbnails[index].id = *thumbnail = ++lastThumbnail;
            thumbnails[index].source = source;
            return 0;
        }
    return E_INVALIDARG;
}

static int Registered(intptr_t thumbnail)
{
    int index;
    for (index = 0; index < 64; index++) if (thumbnail != 0 && thumbnails[index].id == thumbnail) return index;
    return -1;
}

int DwmUpdateThumbnailProperties(intptr_t thumbnail, const void *properties)
{
    int index = Registered(thumbnail);
    return index >= 0 && Alive(thumbnails[index].source) ? 0 : E_INVALIDARG;
}

int DwmUnregisterThumbnail(intptr_t thumbnail)
{
    int index = Registered(thumbnail);
    if (index < 0) return E_INVALIDARG;
    thumbnails[index].id = 0;
    return 0;
}
