/*
 * Stand-in for Windows' user32.dll on X11, built as libuser32.so: Mono loads it for the
 * [DllImport("user32.dll")] calls of MeetGuard's services and it answers them from the X display
 * in $DISPLAY. An HWND is an X window id. Every thread uses its own X connection.
 * Only the functions that the services call are here.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XInput2.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/scrnsaver.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef void *HWND;
typedef int BOOL;
typedef int (*WNDENUMPROC)(HWND, intptr_t);
typedef intptr_t (*HOOKPROC)(int, intptr_t, intptr_t);

typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;

#define WH_KEYBOARD_LL 13
#define WM_KEYDOWN 0x100
#define WM_KEYUP 0x101
#define WM_SYSKEYDOWN 0x104
#define WM_SYSKEYUP 0x105
#define LLKHF_ALTDOWN 0x20
#define LLKHF_UP 0x80
#define UOI_NAME 2

static __thread Display *thread_display;
static XErrorHandler previous_handler;

/* Errors on our own connections (a window that is gone) are answers, not faults. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == thread_display) return 0;
    return previous_handler ? previous_handler(d, e) : 0;
}

static Display *dpy(void)
{
    static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
    if (!thread_display) {
        thread_display = XOpenDisplay(NULL);
        pthread_mutex_lock(&lock);
        XErrorHandler old = XSetErrorHandler(on_error);
        if (old != on_error) previous_handler = old;
        pthread_mutex_unlock(&lock);
    }
    return thread_display;
}

static Atom atom(const char *name) { return XInternAtom(dpy(), name, False); }

/* Reads a window property; the caller frees the result with XFree. */
static unsigned char *property(Window w, const char *name, Atom type, unsigned long *count)
{
    Atom actual; int format; unsigned long after; unsigned char *data = NULL;
    *count = 0;
    if (XGetWindowProperty(dpy(), w, atom(name), 0, 1 << 16, False, type, &actual, &format,
                           count, &after, &data) != Success || actual == None) {
        if (data) XFree(data);
        return NULL;
    }
    return data;
}

static int has_property(Window w, const char *name)
{
    unsigned long n; unsigned char *data = property(w, name, AnyPropertyType, &n);
    if (data) XFree(data);
    return data != NULL;
}

/* The client window below a window manager's frame: the first one that holds WM_STATE. */
static Window client_of(Window w, int depth)
{
    Window root, parent, *children, found = 0; unsigned int n;
    if (has_property(w, "WM_STATE")) return w;
    if (depth == 0 || !XQueryTree(dpy(), w, &root, &parent, &children, &n)) return 0;
    for (unsigned int i = 0; i < n && !found; i++) found = client_of(children[i], depth - 1);
    if (children) XFree(children);
    return found;
}

static Window top_level(Window w)
{
    Window root, parent = w, *children; unsigned int n;
    while (w && XQueryTree(dpy(), w, &root, &parent, &children, &n)) {
        if (children) XFree(children);
        if (parent == root) break;
        w = parent;
    }
    Window client = client_of(w, 2);
    return client ? client : w;
}

BOOL EnumWindows(WNDENUMPROC proc, intptr_t param)
{
    Window root, parent, *children; unsigned int n;
    if (!XQueryTree(dpy(), DefaultRootWindow(dpy()), &root, &parent, &children, &n)) return 0;
    for (int i = (int)n - 1; i >= 0; i--) {          /* topmost first, as Windows does */
        Window client = client_of(children[i], 2);
        if (!proc((HWND)(client ? client : children[i]), param)) break;
    }
    if (children) XFree(children);
    return 1;
}

uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *pid)
{
    unsigned long n; uint32_t found = 0;
    unsigned long *data = (unsigned long *)property((Window)hwnd, "_NET_WM_PID", XA_CARDINAL, &n);
    if (data) { found = (uint32_t)data[0]; XFree(data); }
    else {
        XResClientIdSpec spec = { (XID)(uintptr_t)hwnd, XRES_CLIENT_ID_PID_MASK };
        long count = 0; XResClientIdValue *ids = NULL;
        if (XResQueryClientIds(dpy(), 1, &spec, &count, &ids) == Success) {
            for (long i = 0; i < count && !found; i++)
                if (XResGetClientPid(&ids[i]) > 0) found = (uint32_t)XResGetClientPid(&ids[i]);
            XResClientIdsDestroy(count, ids);
        }
    }
    if (pid) *pid = found;
    return found;
}

/* UTF-8 to UTF-16: writes at most max units, returns how many the whole text takes. */
static int utf16(const unsigned char *s, uint16_t *out, int max)
{
    int len = 0;
    while (*s) {
        uint32_t c = *s++; int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (len + 1 < max) { out[len] = 0xD800 | ((c - 0x10000) >> 10); out[len + 1] = 0xDC00 | (c & 0x3FF); }
            len += 2;
        } else {
            if (len < max) out[len] = (uint16_t)c;
            len++;
        }
    }
    return len;
}

static unsigned char *title(HWND hwnd)
{
    unsigned long n; unsigned char *name = property((Window)hwnd, "_NET_WM_NAME", atom("UTF8_STRING"), &n);
    return name ? name : property((Window)hwnd, "WM_NAME", AnyPropertyType, &n);
}

int GetWindowTextLengthW(HWND hwnd)
{
    unsigned char *name = title(hwnd); int len = name ? utf16(name, NULL, 0) : 0;
    if (name) XFree(name);
    return len;
}

int GetWindowTextW(HWND hwnd, uint16_t *buffer, int max)
{
    if (max <= 0) return 0;
    unsigned char *name = title(hwnd); int len = name ? utf16(name, buffer, max - 1) : 0;
    if (name) XFree(name);
    if (len > max - 1) len = max - 1;
    buffer[len] = 0;
    return len;
}

BOOL IsWindow(HWND hwnd)
{
    XWindowAttributes a;
    return hwnd && XGetWindowAttributes(dpy(), (Window)hwnd, &a);
}

BOOL IsWindowVisible(HWND hwnd)
{
    XWindowAttributes a;
    return hwnd && XGetWindowAttributes(dpy(), (Window)hwnd, &a) && a.map_state == IsViewable;
}

HWND GetForegroundWindow(void)
{
    unsigned long n; Window w = 0; int revert;
    unsigned long *active = (unsigned long *)property(DefaultRootWindow(dpy()), "_NET_ACTIVE_WINDOW", XA_WINDOW, &n);
    if (active) { w = n ? active[0] : 0; XFree(active); }
    else {
        XGetInputFocus(dpy(), &w, &revert);
        if (w == PointerRoot) w = 0;
    }
    return w ? (HWND)top_level(w) : NULL;
}

BOOL SetForegroundWindow(HWND hwnd)
{
    if (!IsWindowVisible(hwnd)) return 0;
    XRaiseWindow(dpy(), (Window)hwnd);
    XSetInputFocus(dpy(), (Window)hwnd, RevertToParent, CurrentTime);
    XSync(dpy(), False);
    return 1;
}

/* Windows' virtual-key code of a keysym; 0 for keys that no caller asks about. */
static uint32_t virtual_key(KeySym k)
{
    if (k >= XK_a && k <= XK_z) return 'A' + (k - XK_a);
    if (k >= XK_A && k <= XK_Z) return 'A' + (k - XK_A);
    if (k >= XK_0 && k <= XK_9) return '0' + (k - XK_0);
    if (k >= XK_F1 && k <= XK_F24) return 0x70 + (k - XK_F1);
    switch (k) {
    case XK_BackSpace: return 0x08; case XK_Tab: case XK_ISO_Left_Tab: return 0x09;
    case XK_Return: return 0x0D; case XK_Escape: return 0x1B; case XK_space: return 0x20;
    case XK_Left: return 0x25; case XK_Up: return 0x26; case XK_Right: return 0x27; case XK_Down: return 0x28;
    case XK_Delete: return 0x2E; case XK_Super_L: return 0x5B; case XK_Super_R: return 0x5C;
    case XK_Shift_L: return 0xA0; case XK_Shift_R: return 0xA1;
    case XK_Control_L: return 0xA2; case XK_Control_R: return 0xA3;
    case XK_Alt_L: return 0xA4; case XK_Alt_R: case XK_ISO_Level3_Shift: return 0xA5;
    }
    return 0;
}

/* VK_SHIFT, VK_CONTROL and VK_MENU stand for both their left and right keys. */
static int same_key(uint32_t asked, uint32_t vk)
{
    return asked == vk || (asked >= 0x10 && asked <= 0x12 && (vk & ~1u) == 0xA0 + 2 * (asked - 0x10));
}

static HOOKPROC hook_proc;
static volatile int hook_running;
static pthread_t hook_thread;
static char hook_keys[32]; /* the keyboard as of the event that the hook procedure is handling */

short GetAsyncKeyState(int vk)
{
    char keys[32];
    if (hook_running && pthread_equal(pthread_self(), hook_thread)) memcpy(keys, hook_keys, sizeof keys);
    else XQueryKeymap(dpy(), keys);
    for (int code = 8; code < 256; code++)
        if ((keys[code / 8] >> (code % 8) & 1) && same_key((uint32_t)vk, virtual_key(XkbKeycodeToKeysym(dpy(), code, 0, 0))))
            return (short)0x8000;
    return 0;
}

/* Reads every key press and release of the display and hands it to the hook procedure. */
static void *hook_loop(void *unused)
{
    (void)unused;
    Display *d = dpy();
    int opcode, event, error, major = 2, minor = 2, alt = 0;
    if (!XQueryExtension(d, "XInputExtension", &opcode, &event, &error) || XIQueryVersion(d, &major, &minor) != Success)
        return NULL;
    unsigned char bits[XIMaskLen(XI_LASTEVENT)] = { 0 };
    XIEventMask mask = { XIAllMasterDevices, sizeof bits, bits };
    XISetMask(bits, XI_RawKeyPress);
    XISetMask(bits, XI_RawKeyRelease);
    XISelectEvents(d, DefaultRootWindow(d), &mask, 1);
    XSync(d, False);
    while (hook_running) {
        struct pollfd p = { ConnectionNumber(d), POLLIN, 0 };
        if (!XPending(d) && poll(&p, 1, 100) <= 0) continue;
        XEvent ev;
        XNextEvent(d, &ev);
        if (ev.xcookie.type != GenericEvent || ev.xcookie.extension != opcode || !XGetEventData(d, &ev.xcookie)) continue;
        XIRawEvent *raw = ev.xcookie.data;
        int down = ev.xcookie.evtype == XI_RawKeyPress;
        KBDLLHOOKSTRUCT kb = { virtual_key(XkbKeycodeToKeysym(d, raw->detail, 0, 0)), (uint32_t)raw->detail - 8, 0,
                               (uint32_t)raw->time, 0 };
        if (kb.vkCode == 0xA4 || kb.vkCode == 0xA5) alt = down;
        if (down) hook_keys[raw->detail / 8] |= 1 << (raw->detail % 8);
        else hook_keys[raw->detail / 8] &= ~(1 << (raw->detail % 8));
        kb.flags = (alt ? LLKHF_ALTDOWN : 0) | (down ? 0 : LLKHF_UP);
        XFreeEventData(d, &ev.xcookie);
        if (hook_running && kb.vkCode)
            hook_proc(0, alt ? (down ? WM_SYSKEYDOWN : WM_SYSKEYUP) : (down ? WM_KEYDOWN : WM_KEYUP), (intptr_t)&kb);
    }
    XCloseDisplay(d);
    thread_display = NULL;
    return NULL;
}

/* X has already delivered the key: the hook's answer is returned, not enforced. */
HWND SetWindowsHookExW(int id, HOOKPROC proc, void *module, uint32_t thread)
{
    (void)module; (void)thread;
    if (id != WH_KEYBOARD_LL || hook_running) return NULL;
    hook_proc = proc;
    hook_running = 1;
    if (pthread_create(&hook_thread, NULL, hook_loop, NULL) != 0) { hook_running = 0; return NULL; }
    return (HWND)&hook_thread;
}

intptr_t CallNextHookEx(HWND hook, int code, intptr_t wparam, intptr_t lparam)
{
    (void)hook; (void)code; (void)wparam; (void)lparam;
    return 0;
}

BOOL UnhookWindowsHookEx(HWND hook)
{
    if (hook != (HWND)&hook_thread || !hook_running) return 0;
    hook_running = 0;
    if (!pthread_equal(pthread_self(), hook_thread)) pthread_join(hook_thread, NULL);
    return 1;
}

/* The input desktop: "Default", or "Screen-saver" while the X screen saver is on. */
HWND OpenInputDesktop(uint32_t flags, BOOL inherit, uint32_t access)
{
    (void)flags; (void)inherit; (void)access;
    XScreenSaverInfo *info = XScreenSaverAllocInfo();
    int saver = info && XScreenSaverQueryInfo(dpy(), DefaultRootWindow(dpy()), info) && info->state == ScreenSaverOn;
    if (info) XFree(info);
    return (HWND)(uintptr_t)(saver ? 2 : 1);
}

BOOL GetUserObjectInformationW(HWND desktop, int index, uint16_t *buffer, uint32_t length, uint32_t *needed)
{
    const char *name = desktop == (HWND)2 ? "Screen-saver" : "Default";
    uint32_t bytes = (uint32_t)(strlen(name) + 1) * 2;
    if (needed) *needed = bytes;
    if (index != UOI_NAME || length < bytes) return 0;
    utf16((const unsigned char *)name, buffer, (int)bytes / 2);
    buffer[bytes / 2 - 1] = 0;
    return 1;
}

BOOL CloseDesktop(HWND desktop) { return desktop != NULL; }
