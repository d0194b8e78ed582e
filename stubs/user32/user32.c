/* Stand-in for user32.dll and dwmapi.dll on X11, built into libuser32.so and libdwmapi.so:
 * only the entry points that NativeMethods declares. Windows are the X server's top-level
 * windows (the root's children), the extended style is kept in a window property and the
 * opacity of a layered window is its _NET_WM_WINDOW_OPACITY property. */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <sys/select.h>

#define GWL_EXSTYLE (-20)
#define WS_EX_LAYERED 0x80000
#define LWA_ALPHA 2
#define EVENT_SYSTEM_FOREGROUND 3
#define EVENT_OBJECT_SHOW 0x8002
#define MAX_HOOKS 16

typedef void (*WinEventProc)(intptr_t, uint32_t, intptr_t, int32_t, int32_t, uint32_t, uint32_t);
typedef int (*EnumWindowsProc)(intptr_t, intptr_t);

static Display *dpy, *hook_dpy;
static Atom pid_atom, opacity_atom, exstyle_atom;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static pthread_mutex_t hook_lock = PTHREAD_MUTEX_INITIALIZER;
static struct { uint32_t min, max; WinEventProc proc; } hooks[MAX_HOOKS];
static XErrorHandler chained;

/* A window that is gone is no error here; other connections keep their own handler. */
static int on_error(Display *d, XErrorEvent *e)
{
    return d == dpy || d == hook_dpy ? 0 : chained ? chained(d, e) : 0;
}

static void init(void)
{
    dpy = XOpenDisplay(NULL);
    if (dpy) {
        pid_atom = XInternAtom(dpy, "_NET_WM_PID", False);
        opacity_atom = XInternAtom(dpy, "_NET_WM_WINDOW_OPACITY", False);
        exstyle_atom = XInternAtom(dpy, "_M_TRANSPARENT_EXSTYLE", False);
    }
}

static Display *display(void)
{
    pthread_once(&once, init);
    XErrorHandler previous = XSetErrorHandler(on_error);
    if (previous != on_error)
        chained = previous;
    return dpy;
}

static int get_cardinal(Window w, Atom property, unsigned long *value)
{
    Atom type;
    int format, ok;
    unsigned long count, after;
    unsigned char *data = NULL;
    ok = XGetWindowProperty(dpy, w, property, 0, 1, False, XA_CARDINAL, &type, &format,
                            &count, &after, &data) == Success && data && count == 1 && format == 32;
    if (ok)
        *value = *(unsigned long *)data;
    if (data)
        XFree(data);
    return ok;
}

static void set_cardinal(Window w, Atom property, unsigned long value)
{
    XChangeProperty(dpy, w, property, XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&value, 1);
    XFlush(dpy);
}

static Window top_level(Display *d, Window w)
{
    Window root, parent, *children;
    unsigned int count;
    while (w && XQueryTree(d, w, &root, &parent, &children, &count)) {
        if (children)
            XFree(children);
        if (parent == root)
            return w;
        w = parent;
    }
    return 0;
}

static Window focused(Display *d)
{
    Window w;
    int revert;
    XGetInputFocus(d, &w, &revert);
    return w > PointerRoot ? top_level(d, w) : 0;
}

static int copy_wide(const char *text, uint16_t *buffer, int max)
{
    int n = 0;
    while (text && text[n] && n < max - 1) {
        buffer[n] = (unsigned char)text[n];
        n++;
    }
    if (max > 0)
        buffer[n] = 0;
    return n;
}

int EnumWindows(EnumWindowsProc proc, intptr_t parameter)
{
    Window root, parent, *children = NULL;
    unsigned int count, i;
    if (!display() || !XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &count))
        return 0;
    for (i = 0; i < count && proc(children[i], parameter); i++)
        ;
    if (children)
        XFree(children);
    return 1;
}

int IsWindow(intptr_t w)
{
    XWindowAttributes attributes;
    return display() && w && XGetWindowAttributes(dpy, w, &attributes);
}

int IsWindowVisible(intptr_t w)
{
    XWindowAttributes attributes;
    return display() && w && XGetWindowAttributes(dpy, w, &attributes) &&
           attributes.map_state == IsViewable;
}

intptr_t GetAncestor(intptr_t w, uint32_t flags)
{
    return display() ? top_level(dpy, w) : 0;
}

intptr_t GetForegroundWindow(void)
{
    return display() ? focused(dpy) : 0;
}

uint32_t GetWindowThreadProcessId(intptr_t w, uint32_t *process_id)
{
    unsigned long pid = 0;
    if (display())
        get_cardinal(w, pid_atom, &pid);
    *process_id = pid;
    return pid;
}

int GetClassNameW(intptr_t w, uint16_t *buffer, int max)
{
    XClassHint hint = { NULL, NULL };
    int n;
    if (display())
        XGetClassHint(dpy, w, &hint);
    n = copy_wide(hint.res_class, buffer, max);
    if (hint.res_name)
        XFree(hint.res_name);
    if (hint.res_class)
        XFree(hint.res_class);
    return n;
}

int GetWindowTextW(intptr_t w, uint16_t *buffer, int max)
{
    char *name = NULL;
    int n;
    if (display())
        XFetchName(dpy, w, &name);
    n = copy_wide(name, buffer, max);
    if (name)
        XFree(name);
    return n;
}

intptr_t GetWindowLongPtrW(intptr_t w, int index)
{
    unsigned long style = 0;
    if (index == GWL_EXSTYLE && display())
        get_cardinal(w, exstyle_atom, &style);
    return style;
}

intptr_t SetWindowLongPtrW(intptr_t w, int index, intptr_t value)
{
    intptr_t previous = GetWindowLongPtrW(w, index);
    if (index != GWL_EXSTYLE || !display())
        return 0;
    if (!(value & WS_EX_LAYERED))
        XDeleteProperty(dpy, w, opacity_atom);
    set_cardinal(w, exstyle_atom, value);
    return previous;
}

int SetLayeredWindowAttributes(intptr_t w, uint32_t color_key, uint8_t alpha, uint32_t flags)
{
    if (!(GetWindowLongPtrW(w, GWL_EXSTYLE) & WS_EX_LAYERED))
        return 0;
    if (flags & LWA_ALPHA)
        set_cardinal(w, opacity_atom, alpha * 0x01010101UL);
    return 1;
}

int GetLayeredWindowAttributes(intptr_t w, uint32_t *color_key, uint8_t *alpha, uint32_t *flags)
{
    unsigned long opacity = 0xFFFFFFFFUL;
    if (!(GetWindowLongPtrW(w, GWL_EXSTYLE) & WS_EX_LAYERED))
        return 0;
    *flags = get_cardinal(w, opacity_atom, &opacity) ? LWA_ALPHA : 0;
    *color_key = 0;
    *alpha = opacity >> 24;
    return 1;
}

/* Nothing is cloaked on X11. */
int32_t DwmGetWindowAttribute(intptr_t w, uint32_t attribute, void *value, uint32_t size)
{
    memset(value, 0, size);
    return 0;
}

static void notify(uint32_t event, Window w)
{
    int i;
    for (i = 0; i < MAX_HOOKS; i++) {
        pthread_mutex_lock(&hook_lock);
        WinEventProc proc = hooks[i].min <= event && event <= hooks[i].max ? hooks[i].proc : NULL;
        pthread_mutex_unlock(&hook_lock);
        if (proc)
            proc(i + 1, event, w, 0, 0, 0, 0);
    }
}

/* The hooks' thread: mapped top-level windows and changes of the focused one, until no hook is left. */
static void *watch(void *unused)
{
    Window root = DefaultRootWindow(hook_dpy), last = focused(hook_dpy), now;
    XEvent event;
    fd_set fds;
    int i;
    pthread_detach(pthread_self());
    XSelectInput(hook_dpy, root, SubstructureNotifyMask);
    for (;;) {
        pthread_mutex_lock(&hook_lock);
        for (i = 0; i < MAX_HOOKS && !hooks[i].proc; i++)
            ;
        if (i == MAX_HOOKS) {
            XCloseDisplay(hook_dpy);
            hook_dpy = NULL;
            pthread_mutex_unlock(&hook_lock);
            return NULL;
        }
        pthread_mutex_unlock(&hook_lock);
        while (XPending(hook_dpy)) {
            XNextEvent(hook_dpy, &event);
            if (event.type == MapNotify && event.xmap.event == root)
                notify(EVENT_OBJECT_SHOW, event.xmap.window);
        }
        if ((now = focused(hook_dpy)) != last)
            notify(EVENT_SYSTEM_FOREGROUND, last = now);
        FD_ZERO(&fds);
        FD_SET(ConnectionNumber(hook_dpy), &fds);
        struct timeval timeout = { 0, 100000 };
        select(ConnectionNumber(hook_dpy) + 1, &fds, NULL, NULL, &timeout);
    }
}

intptr_t SetWinEventHook(uint32_t event_min, uint32_t event_max, intptr_t module, WinEventProc proc,
                         uint32_t process_id, uint32_t thread_id, uint32_t flags)
{
    pthread_t thread;
    intptr_t handle = 0;
    int i;
    if (!display())
        return 0;
    pthread_mutex_lock(&hook_lock);
    for (i = 0; i < MAX_HOOKS && !handle; i++) {
        if (!hooks[i].proc) {
            hooks[i].min = event_min;
            hooks[i].max = event_max;
            hooks[i].proc = proc;
            handle = i + 1;
        }
    }
    if (handle && !hook_dpy && (hook_dpy = XOpenDisplay(NULL)))
        pthread_create(&thread, NULL, watch, NULL);
    pthread_mutex_unlock(&hook_lock);
    return handle;
}

int UnhookWinEvent(intptr_t handle)
{
    if (handle < 1 || handle > MAX_HOOKS)
        return 0;
    pthread_mutex_lock(&hook_lock);
    hooks[handle - 1].proc = NULL;
    pthread_mutex_unlock(&hook_lock);
    return 1;
}
