/* Stand-in for Windows' user32.dll on Linux, mapped by Mono's <dllmap>.
 * It gives only the functions the program calls: low-level mouse and keyboard hooks fed by the
 * X server's XInput2 events, and a per-thread message queue that GetMessageW waits on. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdatomic.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/extensions/XInput2.h>
#include <X11/keysym.h>

#define WH_KEYBOARD_LL 13
#define WH_MOUSE_LL 14
#define WM_QUIT 0x0012
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define WM_LBUTTONDOWN 0x0201
#define WM_LBUTTONUP 0x0202
#define WM_RBUTTONDOWN 0x0204
#define WM_RBUTTONUP 0x0205
#define WM_MOUSEWHEEL 0x020A
#define WM_XBUTTONDOWN 0x020B
#define WM_XBUTTONUP 0x020C
#define LLKHF_UP 0x80
#define WHEEL_DELTA 120

typedef intptr_t (*HOOKPROC)(int code, intptr_t wParam, intptr_t lParam);
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam;
                 uint32_t time; int32_t x, y; uint32_t private_; } MSG;
typedef struct { int32_t x, y; uint32_t mouseData, flags, time; uintptr_t extraInfo; }
    MSLLHOOKSTRUCT;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extraInfo; } KBDLLHOOKSTRUCT;

enum { MOUSE, KEYBOARD };

/* A posted message. Each one is a single write to the queue's pipe, so it arrives whole. The
 * message is stored full width so the struct has no padding. */
struct posted { uintptr_t message, wParam; intptr_t lParam; };

/* One thread's queue. Only its own thread touches display and hooks; the list is locked. */
struct queue {
    struct queue *next;
    pid_t thread;
    int pipe[2];                  /* posted messages: read end [0], write end [1] */
    Display *display;
    int xi_opcode;
    HOOKPROC proc[2];
    intptr_t handle[2];
};

/* One X input event, read out of Xlib so the hooks can run without x_lock. */
struct input { int type, detail; uint32_t time, vk; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;    /* guards the list of queues */
/* libXi keeps all displays' state in one global list that it does not fully guard, so the
 * threads' Xlib calls take turns. */
static pthread_mutex_t x_lock = PTHREAD_MUTEX_INITIALIZER;
static struct queue *queues;
static pthread_key_t own_key;
static _Atomic intptr_t last_handle;

static void close_display(struct queue *q)
{
    if (!q->display)
        return;
    pthread_mutex_lock(&x_lock);
    XCloseDisplay(q->display);
    pthread_mutex_unlock(&x_lock);
    q->display = NULL;
}

/* Runs when a thread that has a queue ends, as a queue dies with its thread on Windows. */
static void free_queue(void *data)
{
    struct queue *q = data, **link;

    pthread_mutex_lock(&lock);
    for (link = &queues; *link != q; link = &(*link)->next)
        ;
    *link = q->next;
    pthread_mutex_unlock(&lock);
    close_display(q);
    close(q->pipe[0]);
    close(q->pipe[1]);
    free(q);
}

__attribute__((constructor)) static void initialize(void)
{
    XInitThreads();
    pthread_key_create(&own_key, free_queue);
}

/* Returns the calling thread's queue, creating it if needed, or NULL with errno set. */
static struct queue *own_queue(void)
{
    struct queue *q = pthread_getspecific(own_key);

    if (q)
        return q;
    if (!(q = calloc(1, sizeof *q)))
        return NULL;
    if (pipe2(q->pipe, O_CLOEXEC | O_NONBLOCK) != 0) {
        free(q);
        return NULL;
    }
    q->thread = (pid_t)syscall(SYS_gettid);
    pthread_mutex_lock(&lock);
    q->next = queues;
    queues = q;
    pthread_mutex_unlock(&lock);
    pthread_setspecific(own_key, q);
    return q;
}

/* Connects to $DISPLAY and selects raw button and key events from all master devices. The
 * server's key auto-repeat is not sent as raw events, so key presses are selected as well. */
static Display *connect_display(int *xi_opcode)
{
    unsigned char bits[XIMaskLen(XI_LASTEVENT)] = { 0 };
    XIEventMask mask = { XIAllMasterDevices, sizeof bits, bits };
    int event, error, major = 2, minor = 2, attempt;
    Display *display = NULL;

    /* Xvfb resets when its last client leaves, dropping a connection made at that moment, so a
     * failed connection is tried again. */
    for (attempt = 0; attempt < 3 && !display; attempt++)
        display = XOpenDisplay(NULL);
    if (!display)
        return NULL;
    if (!XQueryExtension(display, "XInputExtension", xi_opcode, &event, &error)
        || XIQueryVersion(display, &major, &minor) != Success || major < 2) {
        XCloseDisplay(display);
        return NULL;
    }
    XISetMask(bits, XI_RawButtonPress);
    XISetMask(bits, XI_RawButtonRelease);
    XISetMask(bits, XI_RawKeyPress);
    XISetMask(bits, XI_RawKeyRelease);
    XISetMask(bits, XI_KeyPress);
    XISelectEvents(display, DefaultRootWindow(display), &mask, 1);
    XFlush(display);
    return display;
}

/* Returns the Windows virtual-key code for a keysym, or 0 if it has none here. */
static uint32_t virtual_key(KeySym sym)
{
    static const struct { KeySym sym; uint8_t vk; } keys[] = {
        { XK_space, 0x20 }, { XK_Return, 0x0D }, { XK_KP_Enter, 0x0D }, { XK_Escape, 0x1B },
        { XK_Tab, 0x09 }, { XK_BackSpace, 0x08 }, { XK_Shift_L, 0xA0 }, { XK_Shift_R, 0xA1 },
        { XK_Control_L, 0xA2 }, { XK_Control_R, 0xA3 }, { XK_Alt_L, 0xA4 }, { XK_Alt_R, 0xA5 },
        { XK_ISO_Level3_Shift, 0xA5 }, { XK_Super_L, 0x5B }, { XK_Super_R, 0x5C },
        { XK_Caps_Lock, 0x14 }, { XK_Left, 0x25 }, { XK_Up, 0x26 }, { XK_Right, 0x27 },
        { XK_Down, 0x28 }, { XK_Prior, 0x21 }, { XK_Next, 0x22 }, { XK_End, 0x23 },
        { XK_Home, 0x24 }, { XK_Insert, 0x2D }, { XK_Delete, 0x2E }, { XK_KP_Multiply, 0x6A },
        { XK_KP_Add, 0x6B }, { XK_KP_Subtract, 0x6D }, { XK_KP_Decimal, 0x6E },
        { XK_KP_Divide, 0x6F }, { XK_Print, 0x2C }, { XK_Pause, 0x13 }, { XK_Scroll_Lock, 0x91 },
        { XK_Num_Lock, 0x90 }, { XK_Menu, 0x5D }, { XK_minus, 0xBD }, { XK_equal, 0xBB },
        { XK_comma, 0xBC }, { XK_period, 0xBE }, { XK_semicolon, 0xBA }, { XK_slash, 0xBF },
        { XK_grave, 0xC0 }, { XK_bracketleft, 0xDB }, { XK_backslash, 0xDC },
        { XK_bracketright, 0xDD }, { XK_apostrophe, 0xDE },
    };
    size_t i;

    if (sym >= XK_a && sym <= XK_z) return (uint32_t)(sym - XK_a) + 'A';
    if (sym >= XK_A && sym <= XK_Z) return (uint32_t)(sym - XK_A) + 'A';
    if (sym >= XK_0 && sym <= XK_9) return (uint32_t)(sym - XK_0) + '0';
    if (sym >= XK_F1 && sym <= XK_F24) return (uint32_t)(sym - XK_F1) + 0x70;
    if (sym >= XK_KP_0 && sym <= XK_KP_9) return (uint32_t)(sym - XK_KP_0) + 0x60;
    for (i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (keys[i].sym == sym)
            return keys[i].vk;
    return 0;
}

/* Takes the next pending X event, with x_lock held. Returns 0 when none is pending; otherwise 1,
 * with in->type 0 for an event that is not input or is a key press that is not a repeat (the
 * raw press stands for those). */
static int next_input(struct queue *q, struct input *in)
{
    XEvent event;
    XGenericEventCookie *cookie = &event.xcookie;
    XIRawEvent *raw;
    XIDeviceEvent *key;

    if (!XPending(q->display))
        return 0;
    XNextEvent(q->display, &event);
    in->type = 0;
    if (cookie->type != GenericEvent || cookie->extension != q->xi_opcode
        || !XGetEventData(q->display, cookie))
        return 1;
    if (cookie->evtype == XI_KeyPress) {
        key = cookie->data;
        if (key->flags & XIKeyRepeat)
            *in = (struct input){ XI_RawKeyPress, key->detail, (uint32_t)key->time, 0 };
    } else {
        raw = cookie->data;
        *in = (struct input){ cookie->evtype, raw->detail, (uint32_t)raw->time, 0 };
    }
    if (in->type == XI_RawKeyPress || in->type == XI_RawKeyRelease)
        in->vk = virtual_key(XkbKeycodeToKeysym(q->display, (KeyCode)in->detail, 0, 0));
    XFreeEventData(q->display, cookie);
    return 1;
}

static void call_mouse_hook(struct queue *q, const struct input *in)
{
    MSLLHOOKSTRUCT data = { .time = in->time };   /* flags 0: XTEST input counts as physical */
    int press = in->type == XI_RawButtonPress;
    uint32_t message;

    switch (in->detail) {
    case 1: message = press ? WM_LBUTTONDOWN : WM_LBUTTONUP; break;
    case 3: message = press ? WM_RBUTTONDOWN : WM_RBUTTONUP; break;
    case 8: case 9:               /* XBUTTON1 or XBUTTON2 in the high word */
        message = press ? WM_XBUTTONDOWN : WM_XBUTTONUP;
        data.mouseData = (uint32_t)(in->detail - 7) << 16;
        break;
    case 4: case 5:               /* one wheel detent, away from (4) or toward (5) the user */
        if (!press)
            return;
        message = WM_MOUSEWHEEL;
        data.mouseData = (uint32_t)(uint16_t)(in->detail == 4 ? WHEEL_DELTA : -WHEEL_DELTA) << 16;
        break;
    default:
        return;
    }
    if (q->proc[MOUSE])
        q->proc[MOUSE](0, message, (intptr_t)&data);
}

static void call_keyboard_hook(struct queue *q, const struct input *in)
{
    int press = in->type == XI_RawKeyPress;
    KBDLLHOOKSTRUCT data = { in->vk, (uint32_t)in->detail - 8, press ? 0 : LLKHF_UP, in->time, 0 };

    if (data.vkCode && q->proc[KEYBOARD])
        q->proc[KEYBOARD](0, press ? WM_KEYDOWN : WM_KEYUP, (intptr_t)&data);
}

/* Passes every pending X input event to this thread's hooks. A hook may unhook, which closes
 * the display, so the display is checked again for each event. */
static void pump_display(struct queue *q)
{
    struct input in;
    int pending;

    for (;;) {
        pthread_mutex_lock(&x_lock);
        pending = q->display && next_input(q, &in);
        pthread_mutex_unlock(&x_lock);
        if (!pending)
            return;
        if (in.type == XI_RawButtonPress || in.type == XI_RawButtonRelease)
            call_mouse_hook(q, &in);
        else if (in.type == XI_RawKeyPress || in.type == XI_RawKeyRelease)
            call_keyboard_hook(q, &in);
    }
}

intptr_t SetWindowsHookExW(int id, HOOKPROC proc, void *module, uint32_t thread)
{
    int kind = id == WH_MOUSE_LL ? MOUSE : id == WH_KEYBOARD_LL ? KEYBOARD : -1;
    struct queue *q;

    (void)module, (void)thread;
    if (kind < 0 || !proc) {
        errno = EINVAL;
        return 0;
    }
    if (!(q = own_queue()))
        return 0;
    if (!q->display) {
        pthread_mutex_lock(&x_lock);
        q->display = connect_display(&q->xi_opcode);
        pthread_mutex_unlock(&x_lock);
        if (!q->display) {
            errno = ENODEV;       /* no X display, or no XInput2 on it */
            return 0;
        }
    }
    q->proc[kind] = proc;
    return q->handle[kind] = ++last_handle;
}

/* Hooks are removed on the thread that installed them, as the program does. */
int UnhookWindowsHookEx(intptr_t hook)
{
    struct queue *q = pthread_getspecific(own_key);
    int kind;

    for (kind = MOUSE; q && hook && kind <= KEYBOARD; kind++) {
        if (q->handle[kind] != hook)
            continue;
        q->handle[kind] = 0;
        q->proc[kind] = NULL;
        if (!q->proc[MOUSE] && !q->proc[KEYBOARD])
            close_display(q);
        return 1;
    }
    errno = EINVAL;
    return 0;
}

intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t wParam, intptr_t lParam)
{
    (void)hook, (void)code, (void)wParam, (void)lParam;
    return 0;
}

/* Waits for a posted message, running the hooks for X input meanwhile. Returns 0 for WM_QUIT. */
int GetMessageW(MSG *msg, void *hwnd, uint32_t min, uint32_t max)
{
    struct queue *q = own_queue();
    struct posted posted;
    struct pollfd fds[2] = { { .events = POLLIN }, { .events = POLLIN } };

    (void)hwnd, (void)min, (void)max;
    if (!q)
        return -1;
    for (;;) {
        pump_display(q);
        if (read(q->pipe[0], &posted, sizeof posted) == sizeof posted)
            break;
        fds[0].fd = q->pipe[0];
        fds[1].fd = q->display ? ConnectionNumber(q->display) : -1;   /* -1: not polled */
        if (poll(fds, 2, -1) < 0 && errno != EINTR)
            return -1;
        if (fds[1].revents & (POLLERR | POLLHUP)) {
            errno = EPIPE;        /* the X server went away */
            return -1;
        }
    }
    memset(msg, 0, sizeof *msg);
    msg->message = (uint32_t)posted.message;
    msg->wParam = posted.wParam;
    msg->lParam = posted.lParam;
    return posted.message != WM_QUIT;
}

/* Only creates the calling thread's queue; it never reports a message. */
int PeekMessageW(MSG *msg, void *hwnd, uint32_t min, uint32_t max, uint32_t remove)
{
    (void)hwnd, (void)min, (void)max, (void)remove;
    if (msg)
        memset(msg, 0, sizeof *msg);
    own_queue();
    return 0;
}

int TranslateMessage(const MSG *msg)
{
    (void)msg;
    return 0;
}

intptr_t DispatchMessageW(const MSG *msg)
{
    (void)msg;
    return 0;
}

int PostThreadMessageW(uint32_t thread, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    struct posted posted = { message, wParam, lParam };
    struct queue *q;
    int sent = 0;

    pthread_mutex_lock(&lock);
    for (q = queues; q && (uint32_t)q->thread != thread; q = q->next)
        ;
    if (!q)
        errno = EINVAL;           /* no queue: Windows' ERROR_INVALID_THREAD_ID */
    else
        sent = write(q->pipe[1], &posted, sizeof posted) == sizeof posted;
    pthread_mutex_unlock(&lock);
    return sent;
}
