/* Stand-in for the parts of user32, kernel32, gdi32, ole32 and mfplat that MediaHost calls, for Linux under Mono.
   Windows are real X11 windows (an HWND is the X window id), the message queue is this process's own,
   and the process list comes from /proc. Mono loads it through the dllmap entries in MediaHost.exe.config. */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>
#include "winstub.h"

#define WM_DESTROY 0x0002
#define WM_TIMER 0x0113
#define WM_QUIT 0x0012
#define WS_VISIBLE 0x10000000u
#define BLACK_BRUSH 4

typedef intptr_t (*WNDPROC)(void *, uint32_t, uintptr_t, intptr_t);
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; int32_t x, y; } MSG;
typedef struct { int32_t x, y; } POINT;
typedef struct {
    uint32_t cbSize, style; WNDPROC proc; int32_t clsExtra, wndExtra;
    void *instance, *icon, *cursor, *brush; const WCHAR *menu, *name; void *iconSmall;
} WNDCLASSEXW;
typedef struct {
    uint32_t size, usage, pid; uintptr_t heap; uint32_t module, threads, ppid; int32_t priority; uint32_t flags; WCHAR exe[260];
} PROCESSENTRY32W;

typedef struct wclass { uint16_t atom; char *name; WNDPROC proc; void *brush; struct wclass *next; } wclass;
typedef struct wnd { Window id; WNDPROC proc; struct wnd *next; } wnd;
typedef struct msgnode { MSG msg; struct msgnode *next; } msgnode;
typedef struct timer { void *hwnd; uintptr_t id; uint32_t interval; double due; struct timer *next; } timer;
typedef struct { uint32_t magic, count, next; struct { uint32_t pid, ppid; char name[64]; } *entries; } snapshot;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;
static pthread_once_t x_once = PTHREAD_ONCE_INIT;
static Display *display;
static int x_error;
static wclass *classes;
static wnd *windows;
static msgnode *queue_head, *queue_tail;
static timer *timers;
static int quit_posted;
static uint16_t next_atom = 0xC000;
static int module_marker;

static int on_x_error(Display *d, XErrorEvent *e) { (void)d; x_error = e->error_code; return 0; }

static void open_display(void) {
    XInitThreads();
    display = XOpenDisplay(NULL);
    if (display) XSetErrorHandler(on_x_error);
}

static Display *x(void) { pthread_once(&x_once, open_display); x_error = 0; return display; }

char *narrow(const WCHAR *text) {
    size_t n = 0, o = 0;
    while (text[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        WCHAR c = text[i];
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
    return out;
}

WCHAR *widen(const char *text, WCHAR *out, size_t capacity) {
    size_t i = 0;
    for (; text[i] && i + 1 < capacity; i++) out[i] = (unsigned char)text[i];
    out[i] = 0;
    return out;
}

static double now_ms(void) {
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    return t.tv_sec * 1000.0 + t.tv_nsec / 1e6;
}

/* A class is named by a string or, below 0x10000, by its atom. */
static wclass *find_class(const WCHAR *name) {
    char *text = (uintptr_t)name < 0x10000 ? NULL : narrow(name);
    wclass *c = classes;
    while (c && (text ? strcmp(c->name, text) != 0 : c->atom != (uintptr_t)name)) c = c->next;
    free(text);
    return c;
}

static WNDPROC window_procedure(void *hwnd) {
    WNDPROC proc = NULL;
    pthread_mutex_lock(&lock);
    for (wnd *w = windows; w; w = w->next) if (w->id == (Window)hwnd) proc = w->proc;
    pthread_mutex_unlock(&lock);
    return proc;
}

/* user32: classes and windows */
uint16_t RegisterClassExW(const WNDCLASSEXW *c) {
    wclass *entry = calloc(1, sizeof(wclass));
    entry->name = narrow(c->name);
    entry->proc = c->proc;
    entry->brush = c->brush;
    pthread_mutex_lock(&lock);
    entry->atom = next_atom++;
    entry->next = classes;
    classes = entry;
    pthread_mutex_unlock(&lock);
    return entry->atom;
}

int UnregisterClassW(const WCHAR *name, void *instance) {
    (void)instance;
    pthread_mutex_lock(&lock);
    wclass *c = find_class(name);
    for (wclass **p = &classes; c && *p; p = &(*p)->next) if (*p == c) { *p = c->next; free(c->name); free(c); break; }
    pthread_mutex_unlock(&lock);
    return c != NULL;
}

void *CreateWindowExW(uint32_t exStyle, const WCHAR *className, const WCHAR *title, uint32_t style, int32_t left, int32_t top,
                      int32_t width, int32_t height, void *parent, void *menu, void *instance, void *param) {
    (void)exStyle; (void)menu; (void)instance; (void)param;
    Display *d = x();
    if (!d) return NULL;
    pthread_mutex_lock(&lock);
    wclass *c = find_class(className);
    WNDPROC proc = c ? c->proc : NULL;
    int black = c && c->brush == GetStockObject(BLACK_BRUSH);
    pthread_mutex_unlock(&lock);
    Window window = XCreateSimpleWindow(d, parent ? (Window)parent : DefaultRootWindow(d), left, top,
                                        width > 0 ? width : 1, height > 0 ? height : 1, 0, 0,
                                        black ? BlackPixel(d, DefaultScreen(d)) : WhitePixel(d, DefaultScreen(d)));
    XSync(d, False);
    if (x_error) return NULL;
    char *name = narrow(className);
    XClassHint hint = { name, name };
    XSetClassHint(d, window, &hint);
    free(name);
    char *caption = title ? narrow(title) : NULL;
    if (caption) { XStoreName(d, window, caption); free(caption); }
    long pid = getpid();
    XChangeProperty(d, window, XInternAtom(d, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&pid, 1);
    if (style & WS_VISIBLE) XMapWindow(d, window);
    XSync(d, False);
    wnd *entry = calloc(1, sizeof(wnd));
    entry->id = window;
    entry->proc = proc;
    pthread_mutex_lock(&lock);
    entry->next = windows;
    windows = entry;
    pthread_mutex_unlock(&lock);
    return (void *)window;
}

int IsWindow(void *hwnd) {
    Display *d = x();
    XWindowAttributes attributes;
    return d && hwnd && XGetWindowAttributes(d, (Window)hwnd, &attributes) && !x_error;
}

int DestroyWindow(void *hwnd) {
    if (!IsWindow(hwnd)) return 0;
    WNDPROC proc = window_procedure(hwnd);
    if (proc) proc(hwnd, WM_DESTROY, 0, 0);
    pthread_mutex_lock(&lock);
    for (wnd **p = &windows; *p; p = &(*p)->next) if ((*p)->id == (Window)hwnd) { wnd *w = *p; *p = w->next; free(w); break; }
    for (timer **p = &timers; *p;) if ((*p)->hwnd == hwnd) { timer *t = *p; *p = t->next; free(t); } else p = &(*p)->next;
    pthread_mutex_unlock(&lock);
    Display *d = x();
    XDestroyWindow(d, (Window)hwnd);
    XSync(d, False);
    return 1;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *processId) {
    Display *d = x();
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    uint32_t pid = 0;
    if (d && XGetWindowProperty(d, (Window)hwnd, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False, XA_CARDINAL,
                                &type, &format, &count, &after, &data) == Success && !x_error && data && count == 1)
        pid = (uint32_t)*(long *)data;
    if (data) XFree(data);
    if (processId) *processId = pid;
    return pid;
}

int ShowWindow(void *hwnd, int command) {
    Display *d = x();
    if (!d) return 0;
    if (command == 0) XUnmapWindow(d, (Window)hwnd); else XMapWindow(d, (Window)hwnd);
    XSync(d, False);
    return !x_error;
}

int SetWindowPos(void *hwnd, void *after, int32_t left, int32_t top, int32_t width, int32_t height, uint32_t flags) {
    (void)after; (void)flags;
    Display *d = x();
    if (!d) return 0;
    XMoveResizeWindow(d, (Window)hwnd, left, top, width > 0 ? width : 1, height > 0 ? height : 1);
    XSync(d, False);
    return !x_error;
}

void *FindWindowExW(void *parent, void *childAfter, const WCHAR *className, const WCHAR *title) {
    (void)title;
    Display *d = x();
    Window root, owner, *children = NULL, found = 0;
    unsigned int count = 0;
    if (!d || !XQueryTree(d, parent ? (Window)parent : DefaultRootWindow(d), &root, &owner, &children, &count) || x_error) return NULL;
    char *wanted = narrow(className);
    int searching = childAfter == NULL;
    for (unsigned int i = 0; i < count && !found; i++) {
        XClassHint hint = { NULL, NULL };
        if (searching && XGetClassHint(d, children[i], &hint) && hint.res_class && strcmp(hint.res_class, wanted) == 0) found = children[i];
        if (hint.res_name) XFree(hint.res_name);
        if (hint.res_class) XFree(hint.res_class);
        if (children[i] == (Window)childAfter) searching = 1;
    }
    free(wanted);
    if (children) XFree(children);
    return (void *)found;
}

static int translate(Window from, Window to, POINT *point) {
    Display *d = x();
    Window child;
    int tx, ty;
    if (!d || !XTranslateCoordinates(d, from ? from : DefaultRootWindow(d), to ? to : DefaultRootWindow(d), point->x, point->y, &tx, &ty, &child) || x_error) return 0;
    point->x = tx;
    point->y = ty;
    return 1;
}

int ClientToScreen(void *hwnd, POINT *point) { return translate((Window)hwnd, 0, point); }
int ScreenToClient(void *hwnd, POINT *point) { return translate(0, (Window)hwnd, point); }

/* user32: the message queue */
int PostMessageW(void *hwnd, uint32_t message, uintptr_t wParam, intptr_t lParam) {
    msgnode *node = calloc(1, sizeof(msgnode));
    node->msg.hwnd = hwnd;
    node->msg.message = message;
    node->msg.wParam = wParam;
    node->msg.lParam = lParam;
    pthread_mutex_lock(&lock);
    if (queue_tail) queue_tail->next = node; else queue_head = node;
    queue_tail = node;
    pthread_cond_signal(&posted);
    pthread_mutex_unlock(&lock);
    return 1;
}

void PostQuitMessage(int code) {
    (void)code;
    pthread_mutex_lock(&lock);
    quit_posted = 1;
    pthread_cond_signal(&posted);
    pthread_mutex_unlock(&lock);
}

int GetMessageW(MSG *msg, void *hwnd, uint32_t filterMin, uint32_t filterMax) {
    (void)hwnd; (void)filterMin; (void)filterMax;
    pthread_mutex_lock(&lock);
    int result = 1;
    while (1) {
        if (quit_posted) { quit_posted = 0; memset(msg, 0, sizeof(MSG)); msg->message = WM_QUIT; result = 0; break; }
        if (queue_head) {
            msgnode *node = queue_head;
            queue_head = node->next;
            if (!queue_head) queue_tail = NULL;
            *msg = node->msg;
            free(node);
            break;
        }
        timer *next = NULL;
        for (timer *t = timers; t; t = t->next) if (!next || t->due < next->due) next = t;
        double now = now_ms();
        if (next && next->due <= now) {
            memset(msg, 0, sizeof(MSG));
            msg->hwnd = next->hwnd;
            msg->message = WM_TIMER;
            msg->wParam = next->id;
            next->due = now + next->interval;
            break;
        }
        if (!next) { pthread_cond_wait(&posted, &lock); continue; }
        struct timespec until = { (time_t)(next->due / 1000), (long)((next->due - (time_t)(next->due / 1000) * 1000.0) * 1e6) };
        pthread_cond_timedwait(&posted, &lock, &until);
    }
    msg->time = (uint32_t)now_ms();
    pthread_mutex_unlock(&lock);
    return result;
}

int TranslateMessage(const MSG *msg) { (void)msg; return 0; }

intptr_t DispatchMessageW(const MSG *msg) {
    WNDPROC proc = window_procedure(msg->hwnd);
    return proc ? proc(msg->hwnd, msg->message, msg->wParam, msg->lParam) : 0;
}

intptr_t DefWindowProcW(void *hwnd, uint32_t message, uintptr_t wParam, intptr_t lParam) {
    (void)hwnd; (void)message; (void)wParam; (void)lParam;
    return 0;
}

uintptr_t SetTimer(void *hwnd, uintptr_t id, uint32_t interval, void *callback) {
    (void)callback;
    pthread_mutex_lock(&lock);
    timer *t = timers;
    while (t && !(t->hwnd == hwnd && t->id == id)) t = t->next;
    if (!t) { t = calloc(1, sizeof(timer)); t->hwnd = hwnd; t->id = id; t->next = timers; timers = t; }
    t->interval = interval;
    t->due = now_ms() + interval;
    pthread_cond_signal(&posted);
    pthread_mutex_unlock(&lock);
    return id;
}

int KillTimer(void *hwnd, uintptr_t id) {
    int found = 0;
    pthread_mutex_lock(&lock);
    for (timer **p = &timers; *p; p = &(*p)->next) if ((*p)->hwnd == hwnd && (*p)->id == id) { timer *t = *p; *p = t->next; free(t); found = 1; break; }
    pthread_mutex_unlock(&lock);
    return found;
}

/* user32 and gdi32: what the video window's class and painting ask for */
int SetProcessDpiAwarenessContext(void *context) { (void)context; return 1; }
void *LoadCursorW(void *instance, const WCHAR *name) { (void)instance; return (void *)name; }
void *GetStockObject(int index) { return (void *)(intptr_t)(0x100 + index); }
void *BeginPaint(void *hwnd, void *paint) { (void)hwnd; memset(paint, 0, 72); return NULL; }
int EndPaint(void *hwnd, const void *paint) { (void)hwnd; (void)paint; return 1; }

/* kernel32 */
void *GetModuleHandleW(const WCHAR *name) { (void)name; return &module_marker; }

int GetNamedPipeServerProcessId(void *pipe, uint32_t *processId) {
    struct ucred peer;
    socklen_t length = sizeof(peer);
    if (getsockopt((int)(intptr_t)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &length) != 0) return 0;
    *processId = (uint32_t)peer.pid;
    return 1;
}

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t processId) {
    (void)flags; (void)processId;
    DIR *proc = opendir("/proc");
    if (!proc) return (void *)-1;
    snapshot *s = calloc(1, sizeof(snapshot));
    s->magic = 0x534E4150;
    uint32_t capacity = 0;
    for (struct dirent *e; (e = readdir(proc));) {
        char path[300], line[512];
        if (e->d_name[0] < '1' || e->d_name[0] > '9') continue;
        snprintf(path, sizeof(path), "/proc/%s/stat", e->d_name);
        FILE *f = fopen(path, "r");
        if (!f) continue;
        char *read = fgets(line, sizeof(line), f);
        fclose(f);
        char *open = read ? strchr(line, '(') : NULL, *close = read ? strrchr(line, ')') : NULL;
        if (!open || !close) continue;
        if (s->count == capacity) s->entries = realloc(s->entries, (capacity = capacity * 2 + 64) * sizeof(*s->entries));
        s->entries[s->count].pid = (uint32_t)atoi(line);
        s->entries[s->count].ppid = (uint32_t)atoi(close + 4);
        *close = 0;
        snprintf(s->entries[s->count].name, sizeof(s->entries[0].name), "%s", open + 1);
        s->count++;
    }
    closedir(proc);
    return s;
}

int Process32NextW(snapshot *s, PROCESSENTRY32W *entry) {
    if (s->next >= s->count) return 0;
    entry->pid = s->entries[s->next].pid;
    entry->ppid = s->entries[s->next].ppid;
    widen(s->entries[s->next].name, entry->exe, 260);
    s->next++;
    return 1;
}

int Process32FirstW(snapshot *s, PROCESSENTRY32W *entry) { s->next = 0; return Process32NextW(s, entry); }

int CloseHandle(void *handle) {
    snapshot *s = handle;
    if (!s || handle == (void *)-1 || s->magic != 0x534E4150) return 0;
    free(s->entries);
    free(s);
    return 1;
}

/* ole32 and mfplat */
int32_t PropVariantClear(PROPVARIANT *value) {
    if (value->vt == VT_LPWSTR || value->vt == VT_CLSID) free(value->pointer);
    memset(value, 0, sizeof(PROPVARIANT));
    return 0;
}

int32_t MFStartup(uint32_t version, uint32_t flags) { (void)version; (void)flags; return 0; }
int32_t MFShutdown(void) { return 0; }
