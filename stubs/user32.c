/* Stands in for Windows' user32.dll (built as libuser32.so, which Mono loads for "user32.dll").
 * The monitors are the lines of the text file named by MONITORALIGN_MONITORS (format: see
 * stubs/monitors.txt), read on every call. ChangeDisplaySettingsExW stages positions and the
 * primary flag; the commit rewrites the file. The cursor is the file's "cursor X Y" line.
 * RegisterHotKey keeps a table, refuses a combination held by another id or by a "held" line, and,
 * when an X display is open, grabs the key on the root window and posts WM_HOTKEY to the window
 * through Mono's X11 post-message atom, as Windows would. Struct layouts are the Windows SDK's (x64). */
#include <ctype.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { uint32_t lo; int32_t hi; } LUID;
typedef struct { int32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW;
typedef struct { LUID adapterId; uint32_t id, modeInfoIdx, statusFlags; } PATH_SOURCE;
typedef struct { LUID adapterId; uint32_t id, modeInfoIdx, outputTechnology, rotation, scaling, refreshNum, refreshDen,
                 scanLineOrdering; int32_t targetAvailable; uint32_t statusFlags; } PATH_TARGET;
typedef struct { PATH_SOURCE sourceInfo; PATH_TARGET targetInfo; uint32_t flags; } PATH_INFO;
typedef struct { uint32_t infoType, id; LUID adapterId; uint32_t width, height, pixelFormat; int32_t x, y; uint8_t rest[28]; } MODE_INFO;
typedef struct { uint32_t type, size; LUID adapterId; uint32_t id; } INFO_HEADER;
typedef struct { INFO_HEADER header; WCHAR viewGdiDeviceName[32]; } SOURCE_NAME;
typedef struct { INFO_HEADER header; uint32_t flags, outputTechnology; uint16_t edidManufactureId, edidProductCodeId;
                 uint32_t connectorInstance; WCHAR monitorFriendlyDeviceName[64], monitorDevicePath[128]; } TARGET_NAME;
typedef struct { WCHAR dmDeviceName[32]; uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra; uint32_t dmFields;
                 int32_t dmPositionX, dmPositionY; uint32_t dmDisplayOrientation, dmDisplayFixedOutput;
                 int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate; WCHAR dmFormName[32];
                 uint16_t dmLogPixels; uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency,
                 dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight; } DEVMODEW;
_Static_assert(sizeof(MONITORINFOEXW) == 104 && sizeof(DEVMODEW) == 220 && sizeof(PATH_INFO) == 72 && sizeof(MODE_INFO) == 64
               && sizeof(SOURCE_NAME) == 84 && sizeof(TARGET_NAME) == 420, "Windows SDK layouts");

#define MAXMON 16
typedef struct { char dev[32]; int x, y, w, h, primary; char rest[512]; /* rest: dpi builtin maker product path friendly */
                 unsigned dpi; int builtin; char maker[8]; unsigned product; char path[256]; char friendly[128]; } Mon;
static const LUID ADAPTER = { 0x1234, 0 };

static const char *file(void) { return getenv("MONITORALIGN_MONITORS"); }

/* Reads the monitor lines (and the cursor line); returns the count, -1 when the file can't be read. */
static int load(Mon *m, POINT *cursor) {
    FILE *f = file() ? fopen(file(), "r") : NULL;
    if (!f) return -1;
    char line[1024]; int n = 0, off;
    if (cursor) cursor->x = cursor->y = 0;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (cursor && sscanf(line, "cursor %d %d", &cursor->x, &cursor->y) == 2) continue;
        if (strncmp(line, "\\\\.\\", 4) || n == MAXMON) continue;
        Mon *d = &m[n];
        memset(d, 0, sizeof *d);
        if (sscanf(line, "%31s %d %d %d %d %d %n", d->dev, &d->x, &d->y, &d->w, &d->h, &d->primary, &off) < 6) continue;
        snprintf(d->rest, sizeof d->rest, "%s", line + off);
        if (sscanf(d->rest, "%u %d %7s %x %255s %n", &d->dpi, &d->builtin, d->maker, &d->product, d->path, &off) < 5) continue;
        snprintf(d->friendly, sizeof d->friendly, "%s", d->rest + off);
        n++;
    }
    fclose(f);
    return n;
}

/* Rewrites the file with these monitors' positions and primary flags and this cursor; other lines stay. */
static int save(Mon *m, int n, POINT cursor) {
    char tmp[4096], line[1024], dev[32]; int had = 0;
    snprintf(tmp, sizeof tmp, "%s.tmp", file());
    FILE *in = fopen(file(), "r"), *out = in ? fopen(tmp, "w") : NULL;
    if (!out) { if (in) fclose(in); return -1; }
    while (fgets(line, sizeof line, in)) {
        int i = n, cx, cy;
        if (sscanf(line, "cursor %d %d", &cx, &cy) == 2) { fprintf(out, "cursor %d %d\n", cursor.x, cursor.y); had = 1; continue; }
        if (!strncmp(line, "\\\\.\\", 4) && sscanf(line, "%31s", dev) == 1)
            for (i = 0; i < n && strcasecmp(m[i].dev, dev); i++) ;
        if (i < n) fprintf(out, "%-12s %6d %6d %5d %5d %d  %s\n", m[i].dev, m[i].x, m[i].y, m[i].w, m[i].h, m[i].primary, m[i].rest);
        else fputs(line, out);
    }
    if (!had) fprintf(out, "cursor %d %d\n", cursor.x, cursor.y);
    fclose(in);
    return fclose(out) == 0 && rename(tmp, file()) == 0 ? 0 : -1;
}

static void to16(WCHAR *dst, int cap, const char *s) {  /* UTF-8 (BMP) to UTF-16 */
    const unsigned char *p = (const unsigned char *)s; int i = 0;
    while (*p && i < cap - 1) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p++; }
        dst[i++] = (WCHAR)c;
    }
    dst[i] = 0;
}

static void from16(char *dst, int cap, const WCHAR *s) {
    int i = 0;
    while (s && s[i] && i < cap - 1) { dst[i] = s[i] < 128 ? (char)s[i] : '?'; i++; }
    dst[i] = 0;
}

static int find(Mon *m, int n, const WCHAR *name) {
    char s[64]; from16(s, sizeof s, name);
    for (int i = 0; i < n; i++) if (!strcasecmp(m[i].dev, s)) return i;
    return -1;
}

/* An HMONITOR is the monitor's line number among the monitor lines, plus one. */
static int monitor(void *h, Mon *m) {
    int n = load(m, NULL), i = (int)(intptr_t)h - 1;
    return i >= 0 && i < n ? i : -1;
}

/* For libshcore.so's GetDpiForMonitor: the monitor's dpi, 0 for an unknown handle. */
unsigned StubMonitorDpi(void *h) {
    Mon m[MAXMON]; int i = monitor(h, m);
    return i < 0 ? 0 : m[i].dpi;
}

typedef BOOL (*MonitorEnumProc)(void *, void *, RECT *, intptr_t);

BOOL EnumDisplayMonitors(void *hdc, RECT *clip, MonitorEnumProc proc, intptr_t data) {
    Mon m[MAXMON]; int n = load(m, NULL);
    if (n < 0) return 0;
    for (int i = 0; i < n; i++) {
        RECT r = { m[i].x, m[i].y, m[i].x + m[i].w, m[i].y + m[i].h };
        if (!proc((void *)(intptr_t)(i + 1), hdc, &r, data)) break;
    }
    return 1;
}

BOOL GetMonitorInfoW(void *h, MONITORINFOEXW *mi) {
    Mon m[MAXMON]; int i = monitor(h, m);
    if (i < 0 || mi->cbSize < 40) return 0;
    RECT r = { m[i].x, m[i].y, m[i].x + m[i].w, m[i].y + m[i].h };
    mi->rcMonitor = mi->rcWork = r;
    mi->dwFlags = m[i].primary ? 1 : 0;
    if (mi->cbSize >= (int)sizeof *mi) to16(mi->szDevice, 32, m[i].dev);
    return 1;
}

int GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *paths, uint32_t *modes) {
    Mon m[MAXMON]; int n = load(m, NULL);
    if (n < 0) return 31;   /* ERROR_GEN_FAILURE */
    *paths = n; *modes = 2 * n;   /* a source and a target mode per path */
    return 0;
}

/* Path i: source id i, target id 0x1100+i; modes 2i (source) and 2i+1 (target). */
int QueryDisplayConfig(uint32_t flags, uint32_t *np, PATH_INFO *paths, uint32_t *nm, MODE_INFO *modes, void *topology) {
    Mon m[MAXMON]; int n = load(m, NULL);
    if (n < 0) return 31;
    if (*np < (uint32_t)n || *nm < 2u * n) return 122;   /* ERROR_INSUFFICIENT_BUFFER */
    for (int i = 0; i < n; i++) {
        PATH_INFO *p = &paths[i];
        p->sourceInfo = (PATH_SOURCE){ ADAPTER, i, 2 * i, 1 };
        p->targetInfo = (PATH_TARGET){ ADAPTER, 0x1100 + i, 2 * i + 1, m[i].builtin ? 0x80000000u : 10u, 1, 1, 60, 1, 1, 1, 1 };
        p->flags = 1;   /* DISPLAYCONFIG_PATH_ACTIVE */
        modes[2 * i] = (MODE_INFO){ 1, i, ADAPTER, m[i].w, m[i].h, 4, m[i].x, m[i].y };   /* source mode, 32 bpp */
        modes[2 * i + 1] = (MODE_INFO){ 2, 0x1100 + i, ADAPTER };                          /* target mode */
    }
    *np = n; *nm = 2 * n;
    return 0;
}

int DisplayConfigGetDeviceInfo(INFO_HEADER *h) {
    Mon m[MAXMON]; int n = load(m, NULL);
    if (n < 0) return 31;
    int i = h->type == 1 ? (int)h->id : (int)h->id - 0x1100;
    if (h->adapterId.lo != ADAPTER.lo || h->adapterId.hi != ADAPTER.hi || i < 0 || i >= n) return 87;   /* ERROR_INVALID_PARAMETER */
    if (h->type == 1 && h->size >= sizeof(SOURCE_NAME)) {
        to16(((SOURCE_NAME *)h)->viewGdiDeviceName, 32, m[i].dev);
        return 0;
    }
    if (h->type == 2 && h->size >= sizeof(TARGET_NAME)) {
        TARGET_NAME *t = (TARGET_NAME *)h;
        const char *k = m[i].maker;   /* EDID bytes 8-9 (the PNP id, big-endian) read as a little-endian word */
        unsigned id = strlen(k) == 3 ? ((k[0] - '@') << 10) | ((k[1] - '@') << 5) | (k[2] - '@') : 0;
        t->flags = 0x5;   /* friendlyNameFromEdid | edidIdsValid */
        t->outputTechnology = m[i].builtin ? 0x80000000u : 10u;   /* internal / DisplayPort external */
        t->edidManufactureId = (uint16_t)(((id & 0xFF) << 8) | (id >> 8));
        t->edidProductCodeId = (uint16_t)m[i].product;
        t->connectorInstance = 0;
        to16(t->monitorFriendlyDeviceName, 64, m[i].friendly);
        to16(t->monitorDevicePath, 128, m[i].path);
        return 0;
    }
    return h->type == 1 || h->type == 2 ? 87 : 50;   /* ERROR_NOT_SUPPORTED */
}

BOOL EnumDisplaySettingsW(const WCHAR *name, int mode, DEVMODEW *dm) {
    Mon m[MAXMON]; int n = load(m, NULL), i = -1;
    if (n < 0) return 0;
    if (name) i = find(m, n, name);
    else for (int k = 0; k < n; k++) if (m[k].primary) i = k;
    if (i < 0 || (mode != -1 && mode != -2 && mode != 0)) return 0;   /* current, registry, or the one mode */
    memset(dm, 0, sizeof *dm);
    to16(dm->dmDeviceName, 32, m[i].dev);
    dm->dmSpecVersion = 0x0401; dm->dmSize = sizeof *dm;
    dm->dmFields = 0x20 | 0x80 | 0x40000 | 0x80000 | 0x100000 | 0x200000 | 0x400000;
    dm->dmPositionX = m[i].x; dm->dmPositionY = m[i].y;
    dm->dmBitsPerPel = 32; dm->dmPelsWidth = m[i].w; dm->dmPelsHeight = m[i].h; dm->dmDisplayFrequency = 60;
    return 1;
}

/* Changes staged with CDS_NORESET, by device: position and/or primary. */
static struct { char dev[32]; int pos, x, y, primary; } staged[MAXMON];
static int nstaged;

static int commit(void) {
    Mon m[MAXMON]; POINT c; int n = load(m, &c);
    if (n < 0) return -1;   /* DISP_CHANGE_FAILED */
    for (int s = 0; s < nstaged; s++)
        for (int i = 0; i < n; i++) {
            if (strcasecmp(m[i].dev, staged[s].dev)) continue;
            if (staged[s].pos) { m[i].x = staged[s].x; m[i].y = staged[s].y; }
            if (staged[s].primary) for (int k = 0; k < n; k++) m[k].primary = k == i;
        }
    nstaged = 0;
    return save(m, n, c) == 0 ? 0 : -1;
}

int ChangeDisplaySettingsExW(const WCHAR *name, DEVMODEW *dm, void *hwnd, uint32_t flags, void *lparam) {
    if (!name && !dm) return commit();
    Mon m[MAXMON]; int n = load(m, NULL), i = -1, s;
    if (n < 0) return -1;
    if (name) i = find(m, n, name);
    else for (int k = 0; k < n; k++) if (m[k].primary) i = k;
    if (i < 0) return -5;   /* DISP_CHANGE_BADPARAM */
    if (dm) {
        for (s = 0; s < nstaged && strcasecmp(staged[s].dev, m[i].dev); s++) ;
        if (s == nstaged) { memset(&staged[s], 0, sizeof staged[s]); strcpy(staged[s].dev, m[i].dev); nstaged++; }
        if (dm->dmFields & 0x20) { staged[s].pos = 1; staged[s].x = dm->dmPositionX; staged[s].y = dm->dmPositionY; }
        if (flags & 0x10) staged[s].primary = 1;   /* CDS_SET_PRIMARY */
    }
    return flags & 0x10000000 ? 0 : commit();   /* CDS_NORESET waits for the null-device commit */
}

BOOL GetCursorPos(POINT *p) {
    Mon m[MAXMON];
    return load(m, p) >= 0;
}

BOOL SetCursorPos(int x, int y) {
    Mon m[MAXMON]; POINT c; int n = load(m, &c);
    c.x = x; c.y = y;
    return n >= 0 && save(m, n, c) == 0;
}

BOOL SetForegroundWindow(void *hwnd) { return 1; }

intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, const WCHAR *lparam) { return 0; }

/* ---- hotkeys ---- */
typedef struct { void *hwnd; int id; unsigned mods, vk; } Hot;
static Hot hots[64];
static int nhots, wake[2] = { -1, -1 };
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Display *xd;

/* "held ctrl+alt+P" lines: combinations another program holds. Key: a letter, digit, F1-F24 or 0xNN. */
static int held(unsigned mods, unsigned vk) {
    FILE *f = file() ? fopen(file(), "r") : NULL;
    char line[256], combo[64]; int hit = 0;
    while (f && !hit && fgets(line, sizeof line, f)) {
        if (sscanf(line, "held %63s", combo) != 1) continue;
        unsigned hm = 0, hv = 0;
        for (char *t = strtok(combo, "+"); t; t = strtok(NULL, "+")) {
            if (!strcasecmp(t, "alt")) hm |= 1; else if (!strcasecmp(t, "ctrl")) hm |= 2;
            else if (!strcasecmp(t, "shift")) hm |= 4; else if (!strcasecmp(t, "win")) hm |= 8;
            else if (!strncasecmp(t, "0x", 2)) hv = strtoul(t, NULL, 16);
            else if ((t[0] == 'F' || t[0] == 'f') && t[1]) hv = 0x6F + atoi(t + 1);
            else hv = toupper((unsigned char)t[0]);
        }
        hit = hm == (mods & 0xF) && hv == vk;
    }
    if (f) fclose(f);
    return hit;
}

static KeySym keysym(unsigned vk) {
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace; case 0x09: return XK_Tab; case 0x0D: return XK_Return; case 0x1B: return XK_Escape;
    case 0x20: return XK_space; case 0x21: return XK_Prior; case 0x22: return XK_Next; case 0x23: return XK_End;
    case 0x24: return XK_Home; case 0x25: return XK_Left; case 0x26: return XK_Up; case 0x27: return XK_Right;
    case 0x28: return XK_Down; case 0x2D: return XK_Insert; case 0x2E: return XK_Delete;
    }
    return NoSymbol;
}

static unsigned xmods(unsigned m) {
    return (m & 1 ? Mod1Mask : 0) | (m & 2 ? ControlMask : 0) | (m & 4 ? ShiftMask : 0) | (m & 8 ? Mod4Mask : 0);
}

static int quiet(Display *d, XErrorEvent *e) { return 0; }

/* Grabs every registered combination on the root window (with and without Caps/Num Lock). */
static void regrab(void) {
    Window root = DefaultRootWindow(xd);
    XErrorHandler old = XSetErrorHandler(quiet);   /* a key another X client grabbed just isn't delivered */
    XUngrabKey(xd, AnyKey, AnyModifier, root);
    pthread_mutex_lock(&mu);
    for (int i = 0; i < nhots; i++) {
        KeyCode kc = XKeysymToKeycode(xd, keysym(hots[i].vk));
        unsigned extra[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
        for (int e = 0; kc && e < 4; e++) XGrabKey(xd, kc, xmods(hots[i].mods) | extra[e], root, False, GrabModeAsync, GrabModeAsync);
    }
    pthread_mutex_unlock(&mu);
    XSync(xd, False);
    XSetErrorHandler(old);
}

/* Posts WM_HOTKEY as a ClientMessage with Mono's post-message atom: l[0] hwnd, l[1] message, l[2] wParam, l[3] lParam. */
static void fire(XKeyEvent *k) {
    unsigned state = k->state & (ShiftMask | ControlMask | Mod1Mask | Mod4Mask);
    Atom post = XInternAtom(xd, "_SWF_PostMessageAtom", False);
    pthread_mutex_lock(&mu);
    for (int i = 0; i < nhots; i++) {
        if (XKeysymToKeycode(xd, keysym(hots[i].vk)) != k->keycode || xmods(hots[i].mods) != state) continue;
        XEvent ev; memset(&ev, 0, sizeof ev);
        ev.xclient.type = ClientMessage; ev.xclient.window = (Window)hots[i].hwnd;
        ev.xclient.message_type = post; ev.xclient.format = 32;
        ev.xclient.data.l[0] = (long)hots[i].hwnd; ev.xclient.data.l[1] = 0x0312;   /* WM_HOTKEY */
        ev.xclient.data.l[2] = hots[i].id; ev.xclient.data.l[3] = (long)((hots[i].vk << 16) | (hots[i].mods & 0xF));
        XSendEvent(xd, ev.xclient.window, False, 0, &ev);
    }
    pthread_mutex_unlock(&mu);
    XFlush(xd);
}

static void *listen_keys(void *arg) {
    struct pollfd p[2] = { { ConnectionNumber(xd), POLLIN, 0 }, { wake[0], POLLIN, 0 } };
    for (;;) {
        while (XPending(xd)) { XEvent e; XNextEvent(xd, &e); if (e.type == KeyPress) fire(&e.xkey); }
        poll(p, 2, -1);
        if (p[1].revents & POLLIN) { char b[64]; if (read(wake[0], b, sizeof b) > 0) regrab(); }
    }
    return NULL;
}

/* Starts the key listener on first use, on its own X connection; without a display hotkeys only keep the table. */
static void changed(void) {
    static int started;
    if (!started) {
        pthread_t t;
        started = 1;
        xd = getenv("DISPLAY") ? XOpenDisplay(NULL) : NULL;
        if (xd && pipe(wake) == 0 && pthread_create(&t, NULL, listen_keys, NULL) == 0) pthread_detach(t);
        else wake[1] = -1;
    }
    if (wake[1] >= 0 && write(wake[1], "x", 1) < 0) { }
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk) {
    int i, ok = 1;
    pthread_mutex_lock(&mu);
    for (i = 0; i < nhots; i++)
        if ((hots[i].hwnd != hwnd || hots[i].id != id) && (hots[i].mods & 0xF) == (mods & 0xF) && hots[i].vk == vk) ok = 0;
    for (i = 0; i < nhots && (hots[i].hwnd != hwnd || hots[i].id != id); i++) ;
    if (held(mods, vk) || i == 64) ok = 0;
    if (ok) { hots[i] = (Hot){ hwnd, id, mods, vk }; if (i == nhots) nhots++; }
    pthread_mutex_unlock(&mu);
    if (!ok) { errno = 1409; return 0; }   /* ERROR_HOTKEY_ALREADY_REGISTERED */
    changed();
    return 1;
}

BOOL UnregisterHotKey(void *hwnd, int id) {
    int i, ok = 0;
    pthread_mutex_lock(&mu);
    for (i = 0; i < nhots; i++)
        if (hots[i].hwnd == hwnd && hots[i].id == id) { hots[i] = hots[--nhots]; ok = 1; break; }
    pthread_mutex_unlock(&mu);
    if (!ok) { errno = 1419; return 0; }   /* ERROR_HOTKEY_NOT_REGISTERED */
    changed();
    return 1;
}
