/* Stand-in for the user32.dll functions that src/Native.cs declares, on the X display ($DISPLAY).
 * Mono finds DllImport("user32.dll") as libuser32.so beside the program.
 * - Low-level hooks: XRecord sees every device event; the hook procedure is called inside
 *   GetMessage on the thread that set the hook, as on Windows. While a hook is set, synchronous
 *   passive grabs on the root window hold each press until the hook has answered, so a hook that
 *   returns nonzero keeps the press (and its release) from the applications.
 * - SendInput: XTest. GetCursorInfo and GetClipboardSequenceNumber: XFixes. Hot keys: XGrabKey,
 *   WM_HOTKEY posted to the Mono window as the ClientMessage Mono reads as a posted message.
 * Connections: dpy (calls from any thread, under dm), gdpy (grabs and events, under gm, read by
 * the event thread), rdpy (XRecord data, the record thread). */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/Xproto.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/cursorfont.h>
#include <X11/extensions/record.h>
#include <X11/extensions/XTest.h>
#include <X11/extensions/Xfixes.h>
#include <pthread.h>
#include <stdio.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <sys/syscall.h>

#define WH_KEYBOARD_LL 13
#define WH_MOUSE_LL 14
#define WM_QUIT 0x0012
#define WM_KEYDOWN 0x0100
#define WM_SYSKEYDOWN 0x0104
#define WM_HOTKEY 0x0312
#define HOOK_WAIT_MS 1000 /* how long a press waits for the hook's answer, as Windows' LowLevelHooksTimeout */

typedef intptr_t (*HookProc)(int, intptr_t, intptr_t);
typedef struct { int x, y; } POINT;
typedef struct { void *hwnd; unsigned message; intptr_t wParam, lParam; unsigned time; POINT pt; } MSG;
typedef struct { POINT pt; unsigned mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef struct { unsigned vkCode, scanCode, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;
typedef struct { int dx, dy; unsigned mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT;
typedef struct { unsigned short wVk, wScan; unsigned dwFlags, time; uintptr_t extra; } KEYBDINPUT;
typedef struct { unsigned type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { int cbSize, flags; void *hCursor; POINT pt; } CURSORINFO;

typedef struct Hook { struct Hook *next; int kind; HookProc proc; pid_t tid; } Hook;
/* A posted message, or (hook set) a hook call with its answer's key (type 0: none awaited). */
typedef struct Item
{
    struct Item *next; Hook *hook; MSG msg; int type, detail; unsigned long time;
    union { KBDLLHOOKSTRUCT k; MSLLHOOKSTRUCT m; } s;
} Item;
typedef struct Queue { struct Queue *next; pid_t tid; Item *head, *tail; } Queue;
typedef struct { int type, detail; unsigned long time; int done; intptr_t res; } Answer;
typedef struct Hotkey { struct Hotkey *next; Window hwnd; int id, kc; unsigned long down; unsigned mods, xmods, vk; } Hotkey;

static Display *dpy, *gdpy, *rdpy;
static pthread_mutex_t dm = PTHREAD_MUTEX_INITIALIZER, gm = PTHREAD_MUTEX_INITIALIZER;
static pthread_mutex_t qm = PTHREAD_MUTEX_INITIALIZER; /* hooks, queues, answers, injected */
static pthread_cond_t qc = PTHREAD_COND_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static Hook *hooks;
static Queue *queues;
static Answer answers[64];
static unsigned nanswers;
static struct { int type, detail; long when; } injected[32];
static Answer replayed[8]; /* see recorded() */
static unsigned nreplayed;
static Hotkey *hotkeys;
static int wakefd[2], fixes_event, xerr, kgrab, pgrab;
static char held[2][256]; /* keys, buttons whose press was held back */
static volatile unsigned long released[256]; /* when each key was last let go */
static Atom swf_atom;
static volatile unsigned clip_seq = 1;
static XErrorHandler prev_handler;
static XRecordContext rctx;

static pid_t tid(void) { return syscall(SYS_gettid); }

static long now_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000L + t.tv_nsec / 1000000;
}

/* Our connections' errors (a grab another client holds, a stale window) are noted; others go to
 * the handler the program had (Mono's). */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy || d == gdpy || d == rdpy) xerr = e->error_code;
    else if (prev_handler) return prev_handler(d, e);
    return 0;
}

static void xlock(pthread_mutex_t *m)
{
    pthread_mutex_lock(m);
    XErrorHandler h = XSetErrorHandler(on_error);
    if (h != on_error) prev_handler = h;
}

static void wake(void) { if (write(wakefd[1], "", 1) < 0) { } }

/* ---------------------------------------------------------------- virtual keys */

static const struct { unsigned vk; KeySym ks; } vks[] = {
    {0x08, XK_BackSpace}, {0x09, XK_Tab}, {0x0D, XK_Return}, {0x1B, XK_Escape}, {0x20, XK_space},
    {0x21, XK_Prior}, {0x22, XK_Next}, {0x23, XK_End}, {0x24, XK_Home}, {0x25, XK_Left}, {0x26, XK_Up},
    {0x27, XK_Right}, {0x28, XK_Down}, {0x2C, XK_Print}, {0x2D, XK_Insert}, {0x2E, XK_Delete},
    {0x13, XK_Pause}, {0x14, XK_Caps_Lock}, {0x90, XK_Num_Lock}, {0x91, XK_Scroll_Lock},
    {0x5B, XK_Super_L}, {0x5C, XK_Super_R}, {0x5D, XK_Menu},
    {0xA0, XK_Shift_L}, {0xA1, XK_Shift_R}, {0xA2, XK_Control_L}, {0xA3, XK_Control_R},
    {0xA4, XK_Alt_L}, {0xA5, XK_Alt_R}, {0xA5, XK_ISO_Level3_Shift},
    {0x10, XK_Shift_L}, {0x11, XK_Control_L}, {0x12, XK_Alt_L}, /* sent as the left key */
    {0x6A, XK_KP_Multiply}, {0x6B, XK_KP_Add}, {0x6D, XK_KP_Subtract}, {0x6E, XK_KP_Decimal}, {0x6F, XK_KP_Divide},
    {0xBA, XK_semicolon}, {0xBB, XK_equal}, {0xBC, XK_comma}, {0xBD, XK_minus}, {0xBE, XK_period},
    {0xBF, XK_slash}, {0xC0, XK_grave}, {0xDB, XK_bracketleft}, {0xDC, XK_backslash},
    {0xDD, XK_bracketright}, {0xDE, XK_apostrophe},
};

static KeySym vk_keysym(unsigned vk)
{
    if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z')) return vk | 0x20 * (vk >= 'A');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + vk - 0x60;
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + vk - 0x70;
    for (size_t i = 0; i < sizeof vks / sizeof *vks; i++) if (vks[i].vk == vk) return vks[i].ks;
    return NoSymbol;
}

static unsigned keysym_vk(KeySym ks)
{
    if ((ks >= XK_0 && ks <= XK_9) || (ks >= XK_A && ks <= XK_Z)) return ks;
    if (ks >= XK_a && ks <= XK_z) return ks - 0x20;
    if (ks >= XK_KP_0 && ks <= XK_KP_9) return 0x60 + ks - XK_KP_0;
    if (ks >= XK_F1 && ks <= XK_F24) return 0x70 + ks - XK_F1;
    for (size_t i = 0; i < sizeof vks / sizeof *vks; i++) if (vks[i].ks == ks) return vks[i].vk;
    return 0;
}

/* ---------------------------------------------------------------- message queues and hooks */

static Queue *queue(pid_t t)
{
    Queue *q;
    for (q = queues; q; q = q->next) if (q->tid == t) return q;
    q = calloc(1, sizeof *q);
    q->tid = t;
    q->next = queues;
    return queues = q;
}

static void push(pid_t t, Item *it)
{
    Queue *q = queue(t);
    if (q->tail) q->tail->next = it; else q->head = it;
    q->tail = it;
    pthread_cond_broadcast(&qc);
}

/* The newest hook of a kind that is still set (qm held). */
static Hook *hook_of(int kind)
{
    for (Hook *h = hooks; h; h = h->next) if (h->kind == kind && h->proc) return h;
    return NULL;
}

static Answer *answer_of(int type, int detail, unsigned long time)
{
    for (int i = 0; i < 64; i++)
        if (answers[i].type == type && answers[i].detail == detail && answers[i].time == time) return &answers[i];
    return NULL;
}

int GetMessage(MSG *m, void *hwnd, unsigned lo, unsigned hi)
{
    pthread_mutex_lock(&qm);
    Queue *q = queue(tid());
    for (;;)
    {
        Item *it = q->head;
        if (!it) { pthread_cond_wait(&qc, &qm); continue; }
        if (!(q->head = it->next)) q->tail = NULL;
        if (!it->hook)
        {
            *m = it->msg;
            free(it);
            pthread_mutex_unlock(&qm);
            return m->message != WM_QUIT;
        }
        HookProc p = it->hook->proc;
        pthread_mutex_unlock(&qm);
        intptr_t r = p ? p(0, it->msg.wParam, (intptr_t)&it->s) : 0;
        pthread_mutex_lock(&qm);
        Answer *a = it->type ? answer_of(it->type, it->detail, it->time) : NULL;
        if (a) { a->done = 1; a->res = r; pthread_cond_broadcast(&qc); }
        free(it);
    }
}

int PostThreadMessage(unsigned thread, unsigned msg, intptr_t wParam, intptr_t lParam)
{
    Item *it = calloc(1, sizeof *it);
    it->msg.message = msg;
    it->msg.wParam = wParam;
    it->msg.lParam = lParam;
    pthread_mutex_lock(&qm);
    push(thread, it);
    pthread_mutex_unlock(&qm);
    return 1;
}

intptr_t CallNextHookEx(void *hhk, int code, intptr_t wParam, intptr_t lParam) { return 0; }

/* XRecord: every key, button and motion event, in the order the server takes them in. */
static void recorded(XPointer unused, XRecordInterceptData *d)
{
    if (d->category != XRecordFromServer) { XRecordFreeData(d); return; }
    xEvent *e = (xEvent *)d->data;
    int type = e->u.u.type & 0x7f, detail = e->u.u.detail, key = type == KeyPress || type == KeyRelease;
    int x = e->u.keyButtonPointer.rootX, y = e->u.keyButtonPointer.rootY, state = e->u.keyButtonPointer.state;
    unsigned long time = e->u.keyButtonPointer.time;
    XRecordFreeData(d);
    /* An event replayed from a continued grab is recorded again, without position and state:
     * once is enough. (Events queued while the grabs freeze the devices come without them too, so
     * the modifier keys are followed here rather than read from the state.) */
    static char vkdown[256];
    if (type == KeyRelease) released[detail] = time;
    if (!x && !y && !state)
    {
        pthread_mutex_lock(&qm);
        for (int i = 0; i < 8; i++)
            if (replayed[i].time == time && replayed[i].type == type && replayed[i].detail == detail)
            {
                replayed[i].time = 0;
                pthread_mutex_unlock(&qm);
                return;
            }
        pthread_mutex_unlock(&qm);
    }
    unsigned vk = 0;
    if (key)
    {
        xlock(&dm);
        int n;
        KeySym *ks = XGetKeyboardMapping(dpy, detail, 1, &n);
        pthread_mutex_unlock(&dm);
        if (ks) { vk = keysym_vk(ks[0]); XFree(ks); }
        if (type == KeyPress) vkdown[vk] = 1;
    }
    /* Alt held (or going down) without Ctrl makes a system key, as on Windows. */
    int alt = vkdown[0xA4] || vkdown[0xA5], sys = alt && !vkdown[0xA2] && !vkdown[0xA3];
    if (type == KeyRelease) vkdown[vk] = 0;
    Item *it = calloc(1, sizeof *it);
    it->time = time;
    it->type = type;
    it->detail = detail;

    pthread_mutex_lock(&qm);
    int inj = 0;
    for (int i = 0; type != MotionNotify && i < 32; i++)
        if (injected[i].when && injected[i].type == type && injected[i].detail == detail && now_ms() - injected[i].when < 2000)
        {
            injected[i].when = 0;
            inj = 1;
            break;
        }
    it->hook = hook_of(key ? WH_KEYBOARD_LL : WH_MOUSE_LL);
    pthread_mutex_unlock(&qm);
    if (!it->hook) { free(it); return; }

    if (key)
    {
        int up = type == KeyRelease;
        it->msg.wParam = (sys ? WM_SYSKEYDOWN : WM_KEYDOWN) + up;
        it->s.k.vkCode = vk;
        it->s.k.scanCode = detail - 8;
        it->s.k.flags = (up ? 0x80 : 0) | (alt ? 0x20 : 0) | (inj ? 0x10 : 0);
        it->s.k.time = it->time;
    }
    else
    {
        static const unsigned msgs[] = {0, 0x0201, 0x0207, 0x0204, 0x020A, 0x020A, 0x020E, 0x020E};
        int up = type == ButtonRelease;
        it->msg.wParam = type == MotionNotify ? 0x0200 : detail < 8 ? msgs[detail] + (up && detail < 4) : 0;
        if (type == MotionNotify) it->type = 0;
        if (detail >= 4 && detail <= 7) it->s.m.mouseData = (unsigned)(detail == 4 || detail == 7 ? 120 : -120) << 16;
        it->s.m.pt.x = x;
        it->s.m.pt.y = y;
        it->s.m.flags = inj;
        it->s.m.time = it->time;
    }
    /* Wheel releases and buttons Windows has no message for are not handed on. */
    int handed = it->msg.wParam && !(type == ButtonRelease && detail >= 4);
    pthread_mutex_lock(&qm);
    if (it->type)
    {
        answers[nanswers++ % 64] = (Answer){ it->type, it->detail, it->time, !handed, 0 };
        pthread_cond_broadcast(&qc);
    }
    if (handed) push(it->hook->tid, it);
    else free(it);
    pthread_mutex_unlock(&qm);
}

/* The hook's answer for a press or release the grabs hold: 0 (pass it on) when no hook of that
 * kind is set or it has not answered in time. */
static intptr_t ask(int type, int detail, unsigned long time)
{
    int kind = type == KeyPress || type == KeyRelease ? WH_KEYBOARD_LL : WH_MOUSE_LL;
    struct timespec dl;
    clock_gettime(CLOCK_REALTIME, &dl);
    dl.tv_sec += HOOK_WAIT_MS / 1000;
    intptr_t r = 0;
    pthread_mutex_lock(&qm);
    while (hook_of(kind))
    {
        Answer *a = answer_of(type, detail, time);
        if (a && a->done) { r = a->res; break; }
        if (pthread_cond_timedwait(&qc, &qm, &dl)) break;
    }
    pthread_mutex_unlock(&qm);
    return r;
}

/* ---------------------------------------------------------------- grabs and the event thread */

static const unsigned lock_masks[] = {0, LockMask, Mod2Mask, LockMask | Mod2Mask}; /* CapsLock, NumLock */

static int synced(void)
{
    xerr = 0;
    XSync(gdpy, False);
    return !xerr;
}

/* Sets the root window's passive grabs anew (gm held): the hot keys', then, newest so they take
 * precedence, a hook's catch-all grabs. */
static void sync_grabs(void)
{
    Window root = DefaultRootWindow(gdpy);
    XUngrabKey(gdpy, AnyKey, AnyModifier, root);
    XUngrabButton(gdpy, AnyButton, AnyModifier, root);
    for (Hotkey *h = hotkeys; h; h = h->next)
        for (int i = 0; i < 4; i++) XGrabKey(gdpy, h->kc, h->xmods | lock_masks[i], root, False, GrabModeAsync, GrabModeSync);
    pthread_mutex_lock(&qm);
    int kbd = hook_of(WH_KEYBOARD_LL) != NULL, mouse = hook_of(WH_MOUSE_LL) != NULL;
    pthread_mutex_unlock(&qm);
    if (kbd) XGrabKey(gdpy, AnyKey, AnyModifier, root, False, GrabModeAsync, GrabModeSync);
    if (mouse)
        XGrabButton(gdpy, AnyButton, AnyModifier, root, False, ButtonPressMask | ButtonReleaseMask,
                    GrabModeSync, GrabModeAsync, None, None);
    synced();
    wake();
}

/* A press or release the grabs froze: pass it on (replay) or hold it back, as the hook and the
 * hot keys say. After a held-back press the grab stays synchronous, so the events that follow
 * are asked about one by one too, and its release is held back as well. */
static void on_input(XEvent *e)
{
    int key = e->type == KeyPress || e->type == KeyRelease;
    int detail = key ? (int)e->xkey.keycode : (int)e->xbutton.button;
    unsigned state = key ? e->xkey.state : e->xbutton.state;
    unsigned long time = key ? e->xkey.time : e->xbutton.time;
    intptr_t r = ask(e->type, detail, time);
    xlock(&gm);
    int *grab = key ? &kgrab : &pgrab, cont = *grab != 0;
    if (!cont) *grab = detail; /* the press that started this grab (a key's release ends it) */
    for (Hotkey *h = hotkeys; key && h; h = h->next)
    {
        if (h->kc != detail || e->type != KeyPress) continue;
        if ((state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)) != h->xmods || r) continue;
        /* Not let go since the last press: auto-repeat. (Its release may not pass through here.) */
        if (!(h->down && released[detail] < h->down && (h->mods & 0x4000)))
        {
            XEvent m = {0};
            m.xclient.type = ClientMessage;
            m.xclient.window = h->hwnd;
            m.xclient.message_type = swf_atom;
            m.xclient.format = 32;
            m.xclient.data.l[0] = h->hwnd;
            m.xclient.data.l[1] = WM_HOTKEY;
            m.xclient.data.l[2] = h->id;
            m.xclient.data.l[3] = (h->vk << 16) | (h->mods & 0xF);
            XSendEvent(gdpy, h->hwnd, False, NoEventMask, &m);
        }
        h->down = time;
        r = 1;
    }
    /* A held-back press's release is held back too; a press passed on clears that. */
    char *h = &held[!key][detail & 0xFF];
    if (e->type == KeyPress || e->type == ButtonPress) *h = r != 0;
    else { r |= *h; *h = 0; }
    /* The release of the grab's key (the last button) ends the grab as it is delivered: nothing to
     * allow then, or the request would reach the next grab. */
    int end = key ? e->type == KeyRelease && detail == kgrab
                  : e->type == ButtonRelease && !(state & 0x1F00 & ~(Button1Mask << (detail - 1)));
    int mode = key ? (!r ? ReplayKeyboard : SyncKeyboard) : (!r ? ReplayPointer : SyncPointer);
    if (end || !r) *grab = 0;
    if (cont && !end && !r)
    {
        pthread_mutex_lock(&qm);
        replayed[nreplayed++ % 8] = (Answer){ e->type, detail, time, 0, 0 };
        pthread_mutex_unlock(&qm);
    }
    if (!end) XAllowEvents(gdpy, mode, CurrentTime);
    XFlush(gdpy);
    pthread_mutex_unlock(&gm);
}

static void *event_thread(void *unused)
{
    struct pollfd fds[2] = {{ConnectionNumber(gdpy), POLLIN, 0}, {wakefd[0], POLLIN, 0}};
    for (;;)
    {
        XEvent e;
        xlock(&gm);
        int n = XPending(gdpy);
        if (n) XNextEvent(gdpy, &e);
        pthread_mutex_unlock(&gm);
        if (!n)
        {
            char buf[64];
            poll(fds, 2, -1);
            if (fds[1].revents && read(wakefd[0], buf, sizeof buf) < 0) { }
        }
        else if (e.type == fixes_event + XFixesSelectionNotify) clip_seq++;
        else if (e.type >= KeyPress && e.type <= ButtonRelease) on_input(&e);
    }
    return NULL;
}

static void *record_thread(void *unused)
{
    XRecordEnableContext(rdpy, rctx, recorded, NULL);
    return NULL;
}

static void setup(void)
{
    XInitThreads();
    if (!(dpy = XOpenDisplay(NULL)) || !(gdpy = XOpenDisplay(NULL)) || !(rdpy = XOpenDisplay(NULL))) { dpy = NULL; return; }
    int err;
    XkbSetDetectableAutoRepeat(gdpy, True, NULL); /* a held key repeats presses only (MOD_NOREPEAT) */
    XFixesQueryExtension(gdpy, &fixes_event, &err);
    XFixesSelectSelectionInput(gdpy, DefaultRootWindow(gdpy), XInternAtom(gdpy, "CLIPBOARD", False),
                               XFixesSetSelectionOwnerNotifyMask);
    swf_atom = XInternAtom(gdpy, "_SWF_PostMessageAtom", False);
    XFlush(gdpy);
    if (pipe(wakefd)) { }
    XRecordRange *range = XRecordAllocRange();
    range->device_events.first = KeyPress;
    range->device_events.last = MotionNotify;
    XRecordClientSpec all = XRecordAllClients;
    rctx = XRecordCreateContext(dpy, 0, &all, 1, &range, 1);
    XFree(range);
    XSync(dpy, False);
    pthread_t t;
    pthread_create(&t, NULL, event_thread, NULL);
    pthread_create(&t, NULL, record_thread, NULL);
}

static int init(void)
{
    pthread_once(&once, setup);
    return dpy != NULL;
}

/* ---------------------------------------------------------------- the exported calls */

void *SetWindowsHookEx(int id, HookProc proc, void *hmod, unsigned thread)
{
    if (!init()) return NULL;
    Hook *h = calloc(1, sizeof *h);
    h->kind = id;
    h->proc = proc;
    h->tid = tid();
    pthread_mutex_lock(&qm);
    h->next = hooks;
    hooks = h;
    queue(h->tid);
    pthread_mutex_unlock(&qm);
    xlock(&gm);
    sync_grabs();
    pthread_mutex_unlock(&gm);
    return h;
}

int UnhookWindowsHookEx(Hook *h)
{
    pthread_mutex_lock(&qm);
    h->proc = NULL; /* calls still queued for it are skipped */
    pthread_mutex_unlock(&qm);
    xlock(&gm);
    sync_grabs();
    pthread_mutex_unlock(&gm);
    return 1;
}

int RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    if (!init()) return 0;
    xlock(&gm);
    Window root = DefaultRootWindow(gdpy);
    int kc = XKeysymToKeycode(gdpy, vk_keysym(vk)), ok = kc != 0;
    unsigned xmods = (mods & 1 ? Mod1Mask : 0) | (mods & 2 ? ControlMask : 0) | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? Mod4Mask : 0);
    for (Hotkey *h = hotkeys; h; h = h->next) if (h->kc == kc && h->xmods == xmods) ok = 0;
    /* A trial grab: BadAccess when another client holds the key. */
    for (int i = 0; ok && i < 4; i++) XGrabKey(gdpy, kc, xmods | lock_masks[i], root, False, GrabModeAsync, GrabModeSync);
    if (ok && synced())
    {
        Hotkey *h = calloc(1, sizeof *h);
        *h = (Hotkey){ hotkeys, (Window)hwnd, id, kc, 0, mods, xmods, vk };
        hotkeys = h;
    }
    else ok = 0;
    sync_grabs();
    pthread_mutex_unlock(&gm);
    return ok;
}

int UnregisterHotKey(void *hwnd, int id)
{
    if (!init()) return 0;
    int found = 0;
    xlock(&gm);
    for (Hotkey **p = &hotkeys; *p; )
    {
        Hotkey *h = *p;
        if (h->hwnd == (Window)hwnd && h->id == id) { *p = h->next; free(h); found = 1; }
        else p = &h->next;
    }
    if (found) sync_grabs();
    pthread_mutex_unlock(&gm);
    return found;
}

unsigned SendInput(unsigned n, INPUT *inputs, int size)
{
    static const unsigned flags[] = {0x02, 0x04, 0x08, 0x10, 0x20, 0x40}; /* LEFT/RIGHT/MIDDLE DOWN, UP */
    static const int buttons[] = {1, 1, 3, 3, 2, 2};
    if (!init()) return 0;
    xlock(&dm);
    for (unsigned i = 0; i < n; i++)
    {
        INPUT *in = (INPUT *)((char *)inputs + (size_t)i * size);
        int evs[6][3], m = 0; /* type, detail, down */
        if (in->type == 1)
        {
            int kc = XKeysymToKeycode(dpy, vk_keysym(in->u.ki.wVk)), down = !(in->u.ki.dwFlags & 2);
            char keys[32];
            XQueryKeymap(dpy, keys);
            /* X drops a press of a key that is down (a held-back press leaves it down): let it go first. */
            if (kc && down && (keys[kc / 8] & (1 << kc % 8))) { evs[0][0] = KeyRelease; evs[0][1] = kc; evs[0][2] = 0; m = 1; }
            if (kc) { evs[m][0] = down ? KeyPress : KeyRelease; evs[m][1] = kc; evs[m++][2] = down; }
        }
        else
            for (int j = 0; j < 6; j++)
                if (in->u.mi.dwFlags & flags[j])
                {
                    evs[m][0] = j % 2 ? ButtonRelease : ButtonPress;
                    evs[m][1] = buttons[j];
                    evs[m++][2] = !(j % 2);
                }
        for (int j = 0; j < m; j++)
        {
            /* Noted first, so the record thread marks the event as injected. */
            pthread_mutex_lock(&qm);
            for (int k = 0; k < 32; k++)
                if (!injected[k].when || now_ms() - injected[k].when >= 2000)
                {
                    injected[k].type = evs[j][0];
                    injected[k].detail = evs[j][1];
                    injected[k].when = now_ms();
                    break;
                }
            pthread_mutex_unlock(&qm);
            if (evs[j][0] == KeyPress || evs[j][0] == KeyRelease) XTestFakeKeyEvent(dpy, evs[j][1], evs[j][2], CurrentTime);
            else XTestFakeButtonEvent(dpy, evs[j][1], evs[j][2], CurrentTime);
        }
    }
    XSync(dpy, False);
    pthread_mutex_unlock(&dm);
    return n;
}

static unsigned long prop(Window w, const char *name, Atom type)
{
    Atom t;
    int f;
    unsigned long n, after, v = 0;
    unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1, False, type, &t, &f, &n, &after, &data) == Success
        && n && f == 32)
        v = *(unsigned long *)data;
    if (data) XFree(data);
    return v;
}

void *GetForegroundWindow(void)
{
    if (!init()) return NULL;
    xlock(&dm);
    Window root = DefaultRootWindow(dpy), w = prop(root, "_NET_ACTIVE_WINDOW", XA_WINDOW), focus, r, parent, *kids;
    int rev, x;
    unsigned n;
    if (!w)
    {
        XGetInputFocus(dpy, &focus, &rev);
        if (focus == PointerRoot || focus == None || focus == root)
            XQueryPointer(dpy, root, &r, &w, &x, &x, &x, &x, &n);
        else /* the input focus walked up to the child of the root */
            for (w = focus; XQueryTree(dpy, w, &r, &parent, &kids, &n); w = parent)
            {
                if (kids) XFree(kids);
                if (parent == root) break;
            }
    }
    pthread_mutex_unlock(&dm);
    return (void *)w;
}

unsigned GetWindowThreadProcessId(void *hwnd, unsigned *pid)
{
    if (!init()) return 0;
    xlock(&dm);
    unsigned p = prop((Window)hwnd, "_NET_WM_PID", XA_CARDINAL);
    pthread_mutex_unlock(&dm);
    if (pid) *pid = p;
    return p;
}

int GetClassName(void *hwnd, uint16_t *buf, int max)
{
    XClassHint ch = {0};
    int len = 0;
    if (!init() || max <= 0) return 0;
    xlock(&dm);
    if (XGetClassHint(dpy, (Window)hwnd, &ch))
        for (; ch.res_class[len] && len < max - 1; len++) buf[len] = (unsigned char)ch.res_class[len];
    buf[len] = 0;
    if (ch.res_name) XFree(ch.res_name);
    if (ch.res_class) XFree(ch.res_class);
    pthread_mutex_unlock(&dm);
    return len;
}

/* Stock cursors only: each id has its own handle. */
void *LoadCursor(void *instance, intptr_t id) { return (void *)(0x10000 + id); }

int GetCursorInfo(CURSORINFO *ci)
{
    if (!init()) return 0;
    static XCharStruct ibeam;
    xlock(&dm);
    if (!ibeam.ascent)
    {
        XFontStruct *f = XLoadQueryFont(dpy, "cursor");
        if (f) { ibeam = f->per_char[XC_xterm + 1 - f->min_char_or_byte2]; XFreeFont(dpy, f); }
    }
    XFixesCursorImage *im = XFixesGetCursorImage(dpy);
    pthread_mutex_unlock(&dm);
    if (!im) return 0;
    const char *n = im->name ? im->name : "";
    /* A cursor without a name is the I-beam when it has the core cursor font's xterm shape (its
     * mask glyph's size and hot spot), as xterm's own. */
    int text = !strcmp(n, "xterm") || !strcmp(n, "text") || !strcmp(n, "ibeam")
        || (!*n && im->width == ibeam.rbearing - ibeam.lbearing && im->height == ibeam.ascent + ibeam.descent
            && im->xhot == -ibeam.lbearing && im->yhot == ibeam.ascent);
    ci->flags = 1; /* CURSOR_SHOWING */
    ci->hCursor = LoadCursor(NULL, text ? 32513 : 32512); /* IDC_IBEAM, else IDC_ARROW */
    ci->pt.x = im->x;
    ci->pt.y = im->y;
    XFree(im);
    return 1;
}

unsigned GetClipboardSequenceNumber(void)
{
    if (!init()) return 0;
    /* A round trip brings in the owner changes made so far, as Windows counts them at once. */
    XEvent e;
    xlock(&gm);
    XSync(gdpy, False);
    while (XCheckTypedEvent(gdpy, fixes_event + XFixesSelectionNotify, &e)) clip_seq++;
    pthread_mutex_unlock(&gm);
    return clip_seq;
}
