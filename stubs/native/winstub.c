/* Stands in for Windows itself (user32, kernel32, ole32, oleaut32, advapi32): one modelled desktop with a text field. */
/*
 * The model: a table of top-level windows (HWND, class, process), one of them in the foreground; one text field
 * (caret and selection anchor) that all of them show; the low-level keyboard hooks (WH_KEYBOARD_LL) with the thread
 * that installed each; and a raw input thread that takes key events in order (SendInput: injected; winstub_type/key:
 * typed by a user), hands each to every hook on the hook's own thread (inside that thread's GetMessage,
 * newest hook first, waiting up to HOOK_TIMEOUT_MS, after which the hook is removed, as on Windows 7 and later) and,
 * unless a hook returned non-zero, updates the key state and applies the key to the field. CallNextHookEx returns 0:
 * the input thread itself then calls the next hook. With no hook and nothing queued, events are applied at once on
 * the caller's thread. As on Windows, SendInput returns once its events have been through the hooks (meanwhile it
 * serves the calling thread's own hooks); called from a hook callback it does not wait (Windows would call the hooks
 * recursively). A user's keystroke is followed by a wait until it, and the input the hooks sent in answer, have been
 * handled (a person types slower than that). Ctrl+V and WM_PASTE insert the clipboard's CF_UNICODETEXT. The keyboard
 * layout is US.
 * WINSTUB_STDIN=1: once a hook is installed, standard input is typed line by line as by a user (a line's characters
 * only, the line end is not typed); after each line the field is written to standard output once it stops changing.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>
#include "winstub.h"

#define HOOK_TIMEOUT_MS 5000 /* Windows' LowLevelHooksTimeout is shorter; a loaded machine JITs the first call slowly */
#define ERROR_INVALID_HANDLE 6
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_INVALID_WINDOW_HANDLE 1400
#define ERROR_INVALID_HOOK_HANDLE 1404
#define ERROR_INVALID_HOOK_FILTER 1426
#define ERROR_GLOBAL_ONLY_HOOK 1429
#define ERROR_INVALID_THREAD_ID 1444
#define ERROR_CLIPBOARD_NOT_OPEN 1418

#define KEYEVENTF_EXTENDEDKEY 0x1
#define KEYEVENTF_KEYUP 0x2
#define KEYEVENTF_UNICODE 0x4
#define KEYEVENTF_SCANCODE 0x8
#define LLKHF_EXTENDED 0x01
#define LLKHF_INJECTED 0x10
#define LLKHF_ALTDOWN 0x20
#define LLKHF_UP 0x80
#define WM_QUIT 0x0012
#define WM_GETTEXTLENGTH 0x000E
#define EM_GETSEL 0x00B0
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101
#define WM_SYSKEYDOWN 0x0104
#define WM_SYSKEYUP 0x0105
#define WM_PASTE 0x0302
#define SCI_DELETEBACK 2326
#define VK_PACKET 0xE7

typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t extra; } MOUSEINPUT_T;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } KEYBDINPUT_T;
typedef struct { uint32_t type; union { MOUSEINPUT_T mi; KEYBDINPUT_T ki; } u; } INPUT_T;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT_T;
typedef struct { int32_t left, top, right, bottom; } RECT_T;
typedef struct { uint32_t cbSize, flags; uintptr_t hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret; RECT_T rcCaret; } GUITHREADINFO_T;
typedef struct { uintptr_t hwnd; uint32_t message; uintptr_t wParam, lParam; uint32_t time; int32_t x, y; } MSG_T;
typedef struct { void *base; uint32_t size; void *entry; } MODULEINFO_T;
typedef intptr_t (*HOOKPROC_T)(int, uintptr_t, intptr_t);

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t cv_input = PTHREAD_COND_INITIALIZER;  /* raw input thread: work arrived */
static pthread_cond_t cv_idle = PTHREAD_COND_INITIALIZER;   /* queue drained / hook request done */

static uint32_t tick(void) {
    struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}
static uint32_t my_tid(void) { return (uint32_t)syscall(SYS_gettid); }

/* ---------------- windows ---------------- */
typedef struct { uintptr_t hwnd; uint16_t cls[64]; char proc[128]; uint32_t pid, tid; } window_t;
static window_t windows[256];
static int nwindows, fg;
static uintptr_t next_hwnd = 0x10020;

static void u16copy(uint16_t *dst, const uint16_t *src, int cap) {
    int i = 0; for (; src && src[i] && i < cap - 1; i++) dst[i] = src[i];
    dst[i] = 0;
}
static int u16len(const uint16_t *s) { int n = 0; while (s && s[n]) n++; return n; }
static void ascii_to_u16(uint16_t *dst, const char *src, int cap) {
    int i = 0; for (; src[i] && i < cap - 1; i++) dst[i] = (unsigned char)src[i];
    dst[i] = 0;
}
static window_t *find_window(uintptr_t hwnd) {
    for (int i = 0; i < nwindows; i++) if (windows[i].hwnd == hwnd && hwnd) return &windows[i];
    return NULL;
}
static void add_window(const uint16_t *cls, const char *proc) {
    if (nwindows == 256) nwindows = 1;
    window_t *w = &windows[nwindows];
    memset(w, 0, sizeof *w);
    w->hwnd = nwindows ? next_hwnd : 0x10010;   /* the default window keeps its handle across resets */
    if (nwindows) next_hwnd += 0x10;
    u16copy(w->cls, cls, 64);
    snprintf(w->proc, sizeof w->proc, "%s", proc);
    w->pid = 0x3FFF0000u + 4u * (uint32_t)nwindows;
    for (int i = 0; i < nwindows; i++)
        if (strcmp(windows[i].proc, proc) == 0) { w->pid = windows[i].pid; break; }
    w->tid = w->pid - 0x10000u;
    fg = nwindows++;
}
static void ensure_desktop(void) {
    if (nwindows) return;
    uint16_t edit[8]; ascii_to_u16(edit, "Edit", 8);
    add_window(edit, "notepad.exe");
}

/* ---------------- the text field ---------------- */
static uint16_t *ftext; static int flen, fcap, fcaret, fanchor;
static unsigned long fversion;

static void field_delete_range(int a, int b) {
    if (a > b) { int t = a; a = b; b = t; }
    if (a < 0) a = 0;
    if (b > flen) b = flen;
    memmove(ftext + a, ftext + b, (size_t)(flen - b) * 2);
    flen -= b - a; fcaret = fanchor = a; fversion++;
}
static int field_delete_selection(void) {
    if (fcaret == fanchor) return 0;
    field_delete_range(fanchor, fcaret); return 1;
}
static void field_insert(const uint16_t *s, int n) {
    field_delete_selection();
    if (flen + n + 1 > fcap) { fcap = (flen + n + 1) * 2; ftext = realloc(ftext, (size_t)fcap * 2); }
    memmove(ftext + fcaret + n, ftext + fcaret, (size_t)(flen - fcaret) * 2);
    memcpy(ftext + fcaret, s, (size_t)n * 2);
    flen += n; fcaret += n; fanchor = fcaret; fversion++;
}
static void field_move(int to, int select) {
    if (to < 0) to = 0;
    if (to > flen) to = flen;
    fcaret = to; if (!select) fanchor = to;
    fversion++;
}
static int line_start(int p) { while (p > 0 && ftext[p - 1] != '\n') p--; return p; }
static int line_end(int p) { while (p < flen && ftext[p] != '\n') p++; return p; }
static int is_space(uint16_t c) { return c == ' ' || c == '\t' || c == '\n' || c == '\r'; }

/* ---------------- clipboard and global memory ---------------- */
typedef struct { uint32_t magic; int locks; size_t size; uint64_t pad[2]; } gmem_t;
#define GMEM_MAGIC 0x474D454Du
static gmem_t *gm(void *h) { gmem_t *g = h; return g && g->magic == GMEM_MAGIC ? g : NULL; }

typedef struct { uint32_t fmt; void *h; } clip_entry_t;
static clip_entry_t clip[64]; static int nclip;
static uint32_t clip_open_tid; static uintptr_t clip_open_hwnd, clip_owner; static uint32_t clip_seq = 1;

void *GlobalAlloc(uint32_t flags, size_t bytes) {
    (void)flags;
    gmem_t *g = calloc(1, sizeof(gmem_t) + bytes + 2);
    if (!g) { errno = 8; return NULL; }
    g->magic = GMEM_MAGIC; g->size = bytes; return g;
}
void *GlobalLock(void *h) {
    gmem_t *g = gm(h); if (!g) { errno = ERROR_INVALID_HANDLE; return NULL; }
    __sync_fetch_and_add(&g->locks, 1); return g + 1;
}
int GlobalUnlock(void *h) {
    gmem_t *g = gm(h); if (!g) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (g->locks > 0 && __sync_sub_and_fetch(&g->locks, 1) > 0) return 1;
    errno = 0; return 0;   /* unlocked: FALSE with NO_ERROR, as Windows */
}
size_t GlobalSize(void *h) { gmem_t *g = gm(h); if (!g) { errno = ERROR_INVALID_HANDLE; return 0; } return g->size; }
void *GlobalFree(void *h) {
    gmem_t *g = gm(h); if (!g) { errno = ERROR_INVALID_HANDLE; return h; }
    g->magic = 0; free(g); return NULL;
}

static void clip_clear(void) {
    for (int i = 0; i < nclip; i++) GlobalFree(clip[i].h);
    nclip = 0;
}
static void *clip_find(uint32_t fmt) {
    for (int i = 0; i < nclip; i++) if (clip[i].fmt == fmt) return clip[i].h;
    return NULL;
}
static int clip_set(uint32_t fmt, void *h) {
    for (int i = 0; i < nclip; i++)
        if (clip[i].fmt == fmt) { if (clip[i].h != h) GlobalFree(clip[i].h); clip[i].h = h; clip_seq++; return 1; }
    if (nclip == 64) return 0;
    clip[nclip].fmt = fmt; clip[nclip].h = h; nclip++; clip_seq++; return 1;
}
/* The text of CF_UNICODETEXT up to its terminator; *n = -1 when there is none. */
static const uint16_t *clip_text(int *n) {
    gmem_t *g = gm(clip_find(CF_UNICODETEXT));
    *n = -1; if (!g) return NULL;
    const uint16_t *s = (const uint16_t *)(g + 1);
    int max = (int)(g->size / 2), i = 0;
    while (i < max && s[i]) i++;
    *n = i; return s;
}
static int clip_mine(void) { return clip_open_tid && clip_open_tid == my_tid(); }

int OpenClipboard(void *hwnd) {
    pthread_mutex_lock(&mu);
    uint32_t me = my_tid();
    int ok = !clip_open_tid || clip_open_tid == me;
    if (ok) { clip_open_tid = me; clip_open_hwnd = (uintptr_t)hwnd; }
    pthread_mutex_unlock(&mu);
    if (!ok) errno = ERROR_ACCESS_DENIED;
    return ok;
}
int CloseClipboard(void) {
    pthread_mutex_lock(&mu);
    int ok = clip_mine();
    if (ok) { clip_open_tid = 0; clip_open_hwnd = 0; }
    pthread_mutex_unlock(&mu);
    if (!ok) errno = ERROR_CLIPBOARD_NOT_OPEN;
    return ok;
}
int EmptyClipboard(void) {
    pthread_mutex_lock(&mu);
    int ok = clip_mine();
    if (ok) { clip_clear(); clip_owner = clip_open_hwnd; clip_seq++; }
    pthread_mutex_unlock(&mu);
    if (!ok) errno = ERROR_CLIPBOARD_NOT_OPEN;
    return ok;
}
void *GetClipboardData(uint32_t format) {
    pthread_mutex_lock(&mu);
    int ok = clip_mine();
    void *h = ok ? clip_find(format) : NULL;
    pthread_mutex_unlock(&mu);
    if (!ok) errno = ERROR_CLIPBOARD_NOT_OPEN;
    return h;
}
void *SetClipboardData(uint32_t format, void *hmem) {
    pthread_mutex_lock(&mu);
    int ok = clip_mine() && clip_set(format, hmem);
    pthread_mutex_unlock(&mu);
    if (!ok) { errno = ERROR_CLIPBOARD_NOT_OPEN; return NULL; }
    return hmem;
}
uint32_t EnumClipboardFormats(uint32_t format) {
    pthread_mutex_lock(&mu);
    int ok = clip_mine(); uint32_t r = 0;
    if (ok) {
        if (format == 0) r = nclip ? clip[0].fmt : 0;
        else for (int i = 0; i + 1 < nclip; i++) if (clip[i].fmt == format) { r = clip[i + 1].fmt; break; }
    }
    pthread_mutex_unlock(&mu);
    errno = ok ? 0 : ERROR_CLIPBOARD_NOT_OPEN;
    return r;
}
int CountClipboardFormats(void) { pthread_mutex_lock(&mu); int n = nclip; pthread_mutex_unlock(&mu); errno = 0; return n; }
uint32_t GetClipboardSequenceNumber(void) { pthread_mutex_lock(&mu); uint32_t s = clip_seq; pthread_mutex_unlock(&mu); return s; }
void *GetClipboardOwner(void) { pthread_mutex_lock(&mu); uintptr_t o = clip_owner; pthread_mutex_unlock(&mu); return (void *)o; }
void *GetOpenClipboardWindow(void) {
    pthread_mutex_lock(&mu); uintptr_t o = clip_open_tid ? clip_open_hwnd : 0; pthread_mutex_unlock(&mu); return (void *)o;
}

/* The application's paste: it cannot open a clipboard that another thread holds open. */
static void field_paste(void) {
    if (clip_open_tid) return;
    int n; const uint16_t *s = clip_text(&n);
    if (s) field_insert(s, n);
}

/* ---------------- US keyboard layout ---------------- */
static const struct { uint8_t vk, scan; } scans[] = {
    {0x10,0x2A},{0xA0,0x2A},{0xA1,0x36},{0x11,0x1D},{0xA2,0x1D},{0xA3,0x1D},{0x12,0x38},{0xA4,0x38},{0xA5,0x38},
    {0x1B,0x01},{0x31,0x02},{0x32,0x03},{0x33,0x04},{0x34,0x05},{0x35,0x06},{0x36,0x07},{0x37,0x08},{0x38,0x09},
    {0x39,0x0A},{0x30,0x0B},{0xBD,0x0C},{0xBB,0x0D},{0x08,0x0E},{0x09,0x0F},{'Q',0x10},{'W',0x11},{'E',0x12},
    {'R',0x13},{'T',0x14},{'Y',0x15},{'U',0x16},{'I',0x17},{'O',0x18},{'P',0x19},{0xDB,0x1A},{0xDD,0x1B},
    {0x0D,0x1C},{'A',0x1E},{'S',0x1F},{'D',0x20},{'F',0x21},{'G',0x22},{'H',0x23},{'J',0x24},{'K',0x25},
    {'L',0x26},{0xBA,0x27},{0xDE,0x28},{0xC0,0x29},{0xDC,0x2B},{'Z',0x2C},{'X',0x2D},{'C',0x2E},{'V',0x2F},
    {'B',0x30},{'N',0x31},{'M',0x32},{0xBC,0x33},{0xBE,0x34},{0xBF,0x35},{0x6A,0x37},{0x20,0x39},{0x14,0x3A},
    {0x70,0x3B},{0x71,0x3C},{0x72,0x3D},{0x73,0x3E},{0x74,0x3F},{0x75,0x40},{0x76,0x41},{0x77,0x42},{0x78,0x43},
    {0x79,0x44},{0x90,0x45},{0x91,0x46},{0x24,0x47},{0x26,0x48},{0x21,0x49},{0x6D,0x4A},{0x25,0x4B},{0x65,0x4C},
    {0x27,0x4D},{0x6B,0x4E},{0x23,0x4F},{0x28,0x50},{0x22,0x51},{0x2D,0x52},{0x2E,0x53},{0x7A,0x57},{0x7B,0x58},
    {0x5B,0x5B},{0x5C,0x5C},{0x5D,0x5D},{0x67,0x47},{0x68,0x48},{0x69,0x49},{0x64,0x4B},{0x66,0x4D},{0x61,0x4F},
    {0x62,0x50},{0x63,0x51},{0x60,0x52},{0x6E,0x53},{0x6F,0x35},
};
static unsigned vk_to_scan(unsigned vk) {
    for (size_t i = 0; i < sizeof scans / sizeof scans[0]; i++) if (scans[i].vk == vk) return scans[i].scan;
    return 0;
}
static unsigned scan_to_vk(unsigned scan) {
    for (size_t i = 0; i < sizeof scans / sizeof scans[0]; i++) if (scans[i].scan == scan) return scans[i].vk;
    return 0;
}
static int is_extended_vk(unsigned vk) {
    return (vk >= 0x21 && vk <= 0x28) || vk == 0x2D || vk == 0x2E || vk == 0xA3 || vk == 0xA5 || vk == 0x5B ||
           vk == 0x5C || vk == 0x5D || vk == 0x6F || vk == 0x90;
}
/* The character a key gives with Shift/CapsLock (no Ctrl/Alt); 0 for none. */
static uint16_t vk_char(unsigned vk, int shift, int caps) {
    static const char *digits = "0123456789", *shifted = ")!@#$%^&*(";
    static const struct { uint8_t vk; char plain, shift; } oem[] = {
        {0xBA,';',':'},{0xBB,'=','+'},{0xBC,',','<'},{0xBD,'-','_'},{0xBE,'.','>'},{0xBF,'/','?'},{0xC0,'`','~'},
        {0xDB,'[','{'},{0xDC,'\\','|'},{0xDD,']','}'},{0xDE,'\'','"'},
    };
    if (vk >= 'A' && vk <= 'Z') return (uint16_t)((shift ^ caps) ? vk : vk + 32);
    if (vk >= '0' && vk <= '9') return (uint16_t)(shift ? shifted[vk - '0'] : digits[vk - '0']);
    if (vk >= 0x60 && vk <= 0x69) return (uint16_t)('0' + vk - 0x60);
    switch (vk) {
    case 0x20: return ' '; case 0x0D: return '\r'; case 0x09: return '\t'; case 0x08: return '\b'; case 0x1B: return 0x1B;
    case 0x6A: return '*'; case 0x6B: return '+'; case 0x6D: return '-'; case 0x6E: return '.'; case 0x6F: return '/';
    }
    for (size_t i = 0; i < sizeof oem / sizeof oem[0]; i++) if (oem[i].vk == vk) return (uint16_t)(shift ? oem[i].shift : oem[i].plain);
    return 0;
}
/* The key for ch (as VkKeyScan): low byte the key, high byte 1 for Shift; -1 when the layout has no key for ch. */
static int char_to_vk(uint16_t ch) {
    if (ch == '\n') return 0x0D;
    for (int shift = 0; shift <= 1; shift++)
        for (unsigned vk = 0x08; vk <= 0xDE; vk++)
            if ((vk < 0x60 || vk > 0x6F) && vk_char(vk, shift, 0) == ch) return (shift << 8) | (int)vk;
    return -1;
}

/* ---------------- key state ---------------- */
static uint8_t kdown[256], ktoggle[256];
static int key_down(unsigned vk) {
    switch (vk) {
    case 0x10: return kdown[0x10] || kdown[0xA0] || kdown[0xA1];
    case 0x11: return kdown[0x11] || kdown[0xA2] || kdown[0xA3];
    case 0x12: return kdown[0x12] || kdown[0xA4] || kdown[0xA5];
    }
    return kdown[vk & 0xFF];
}

/* ---------------- input events ---------------- */
typedef struct { uint16_t vk, scan; uint32_t flags; int injected; uint32_t time; uintptr_t extra; } kev_t;

/* The event as the hook sees it: generic modifiers become their left/right key, a scan-code event gets its key. */
static void normalize(kev_t *e) {
    if (e->flags & KEYEVENTF_UNICODE) { e->vk = VK_PACKET; return; }
    if (e->flags & KEYEVENTF_SCANCODE) e->vk = (uint16_t)scan_to_vk(e->scan);
    int ext = (e->flags & KEYEVENTF_EXTENDEDKEY) != 0;
    if (e->vk == 0x10) e->vk = e->scan == 0x36 ? 0xA1 : 0xA0;
    else if (e->vk == 0x11) e->vk = ext ? 0xA3 : 0xA2;
    else if (e->vk == 0x12) e->vk = ext ? 0xA5 : 0xA4;
    if (!e->scan) e->scan = (uint16_t)vk_to_scan(e->vk);
    if (!e->time) e->time = tick();
}

/* Applies one key press (not Unicode) to the field, with the current modifier state. */
static void field_key(unsigned vk) {
    int shift = key_down(0x10), ctrl = key_down(0x11), alt = key_down(0x12);
    int lo = fcaret < fanchor ? fcaret : fanchor, hi = fcaret < fanchor ? fanchor : fcaret;
    if (alt || key_down(0x5B) || key_down(0x5C)) return;
    if (ctrl) {
        int p = fcaret;
        switch (vk) {
        case 'V': field_paste(); break;
        case 0x25: while (p > 0 && is_space(ftext[p - 1])) p--; while (p > 0 && !is_space(ftext[p - 1])) p--; field_move(p, shift); break;
        case 0x27: while (p < flen && !is_space(ftext[p])) p++; while (p < flen && is_space(ftext[p])) p++; field_move(p, shift); break;
        case 0x24: field_move(0, shift); break;
        case 0x23: field_move(flen, shift); break;
        }
        return;
    }
    uint16_t c;
    switch (vk) {
    case 0x08: if (!field_delete_selection() && fcaret > 0) field_delete_range(fcaret - 1, fcaret); return;
    case 0x2E: if (!field_delete_selection() && fcaret < flen) field_delete_range(fcaret, fcaret + 1); return;
    case 0x25: field_move(lo != hi && !shift ? lo : fcaret - 1, shift); return;
    case 0x27: field_move(lo != hi && !shift ? hi : fcaret + 1, shift); return;
    case 0x24: field_move(line_start(fcaret), shift); return;
    case 0x23: field_move(line_end(fcaret), shift); return;
    case 0x26: case 0x28: {
        int col = fcaret - line_start(fcaret), start;
        if (vk == 0x26) { start = line_start(fcaret); if (start == 0) { field_move(0, shift); return; } start = line_start(start - 1); }
        else { int end = line_end(fcaret); if (end == flen) { field_move(flen, shift); return; } start = end + 1; }
        int end = line_end(start);
        field_move(start + col < end ? start + col : end, shift); return;
    }
    case 0x0D: c = '\n'; field_insert(&c, 1); return;
    case 0x2D: if (shift) field_paste(); return;
    }
    c = vk_char(vk, shift, ktoggle[0x14]);
    if (c >= 0x20) field_insert(&c, 1);
    else if (c == '\t') field_insert(&c, 1);
}

/* Key state, then the field (the foreground application), for an event the hooks let through. */
static void apply_event(const kev_t *e) {
    int up = (e->flags & KEYEVENTF_KEYUP) != 0;
    if (e->vk == VK_PACKET) {
        if (!up) { uint16_t c = e->scan; field_insert(&c, 1); }
        return;
    }
    if (up) kdown[e->vk] = 0;
    else {
        if (!kdown[e->vk]) ktoggle[e->vk] ^= 1;
        kdown[e->vk] = 1;
        field_key(e->vk);
    }
}

/* ---------------- thread message queues and hooks ---------------- */
typedef struct hookreq {
    HOOKPROC_T fn; uintptr_t wparam; KBDLLHOOKSTRUCT_T kb; intptr_t result; int done, refs;
} hookreq_t;
typedef struct tq {
    uint32_t tid; pthread_cond_t cv; MSG_T msgs[256]; int nmsgs; hookreq_t *req; struct tq *next;
} tq_t;
typedef struct { uintptr_t id; HOOKPROC_T fn; uint32_t tid; } hook_t;

static tq_t *tqs;
static hook_t hooks[64]; static int nhooks; static uintptr_t next_hook = 0x50001;
static pthread_key_t tq_key; static pthread_once_t tq_once = PTHREAD_ONCE_INIT;

static kev_t *queue; static int qhead, qlen, qcap; static int rit_busy, rit_started; static unsigned long generation;
static unsigned long q_in, q_done;   /* events queued / taken from the queue and handled (or dropped) */
static __thread int in_hook;         /* this thread is inside a hook callback */

static void remove_hook_at(int i) { memmove(&hooks[i], &hooks[i + 1], sizeof(hook_t) * (size_t)(nhooks - i - 1)); nhooks--; }
static void release_req(hookreq_t *r) { if (--r->refs == 0) free(r); }
static tq_t *find_tq(uint32_t tid) { for (tq_t *t = tqs; t; t = t->next) if (t->tid == tid) return t; return NULL; }
static tq_t *new_tq(uint32_t tid) {
    tq_t *t = calloc(1, sizeof *t); t->tid = tid; pthread_cond_init(&t->cv, NULL); t->next = tqs; tqs = t; return t;
}
/* A thread that ends loses its hooks and its queue, as on Windows. */
static void thread_gone(void *p) {
    tq_t *t = p;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < nhooks; i++) if (hooks[i].tid == t->tid) remove_hook_at(i--);
    if (t->req) { t->req->done = 1; release_req(t->req); t->req = NULL; pthread_cond_broadcast(&cv_idle); }
    for (tq_t **pp = &tqs; *pp; pp = &(*pp)->next) if (*pp == t) { *pp = t->next; break; }
    pthread_mutex_unlock(&mu);
    pthread_cond_destroy(&t->cv); free(t);
}
static void make_key(void) { pthread_key_create(&tq_key, thread_gone); }
/* The calling thread's queue (mu held). */
static tq_t *my_tq(void) {
    pthread_once(&tq_once, make_key);
    tq_t *t = pthread_getspecific(tq_key);
    if (!t) { t = find_tq(my_tid()); if (!t) t = new_tq(my_tid()); pthread_setspecific(tq_key, t); }
    return t;
}
/* Calls the hook requests sent to this thread (mu held; released around each call). */
static void serve_hooks(tq_t *t) {
    while (t->req) {
        hookreq_t *r = t->req; t->req = NULL;
        pthread_mutex_unlock(&mu);
        KBDLLHOOKSTRUCT_T kb = r->kb;
        in_hook++;
        intptr_t res = r->fn(0, r->wparam, (intptr_t)&kb);
        in_hook--;
        pthread_mutex_lock(&mu);
        r->result = res; r->done = 1; release_req(r);
        pthread_cond_broadcast(&cv_idle);
    }
}

/* Hands the event to each hook on its thread (mu held); 1 when all let it through. */
static int run_hooks(const kev_t *e) {
    uint32_t flags = (e->flags & KEYEVENTF_EXTENDEDKEY ? LLKHF_EXTENDED : 0) | (e->injected ? LLKHF_INJECTED : 0) |
                     (e->flags & KEYEVENTF_KEYUP ? LLKHF_UP : 0) | (key_down(0x12) ? LLKHF_ALTDOWN : 0);
    int up = (e->flags & KEYEVENTF_KEYUP) != 0;
    int sys = (key_down(0x12) || (!up && (e->vk == 0xA4 || e->vk == 0xA5)) || e->vk == 0x79) && !key_down(0x11);
    uintptr_t wparam = up ? (sys ? WM_SYSKEYUP : WM_KEYUP) : (sys ? WM_SYSKEYDOWN : WM_KEYDOWN);
    hook_t list[64]; int n = nhooks;
    for (int i = 0; i < n; i++) list[i] = hooks[n - 1 - i];
    for (int i = 0; i < n; i++) {
        int live = 0;
        for (int j = 0; j < nhooks; j++) if (hooks[j].id == list[i].id) live = 1;
        tq_t *t = live ? find_tq(list[i].tid) : NULL;
        if (!t) continue;
        hookreq_t *r = calloc(1, sizeof *r);
        r->fn = list[i].fn; r->wparam = wparam; r->refs = 2;
        r->kb.vkCode = e->vk; r->kb.scanCode = e->scan; r->kb.flags = flags; r->kb.time = e->time; r->kb.extra = e->extra;
        t->req = r;
        pthread_cond_broadcast(&t->cv);
        pthread_cond_broadcast(&cv_idle);   /* the hook's thread may be waiting in SendInput */
        struct timespec dl; clock_gettime(CLOCK_REALTIME, &dl);
        dl.tv_sec += HOOK_TIMEOUT_MS / 1000; dl.tv_nsec += (HOOK_TIMEOUT_MS % 1000) * 1000000L;
        if (dl.tv_nsec >= 1000000000L) { dl.tv_sec++; dl.tv_nsec -= 1000000000L; }
        while (!r->done && pthread_cond_timedwait(&cv_idle, &mu, &dl) != ETIMEDOUT) {}
        if (!r->done) {   /* timed out: like Windows 7 and later, the hook is silently removed */
            t = find_tq(list[i].tid);
            if (t && t->req == r) { t->req = NULL; release_req(r); }
            release_req(r);
            for (int j = 0; j < nhooks; j++)
                if (hooks[j].id == list[i].id) { remove_hook_at(j); break; }
            continue;
        }
        intptr_t res = r->result;
        release_req(r);
        if (res != 0) return 0;
    }
    return 1;
}

static void *raw_input_thread(void *arg) {
    (void)arg;
    pthread_mutex_lock(&mu);
    for (;;) {
        while (!qlen) { rit_busy = 0; pthread_cond_broadcast(&cv_idle); pthread_cond_wait(&cv_input, &mu); }
        rit_busy = 1;
        kev_t e = queue[qhead]; qhead = (qhead + 1) % qcap; qlen--;
        unsigned long gen = generation;
        if (run_hooks(&e) && gen == generation) apply_event(&e);
        q_done++; pthread_cond_broadcast(&cv_idle);
    }
    return NULL;
}

/* Queues events in order, or applies them at once when no hook is installed and nothing is queued (mu held). */
static void input(kev_t *evs, int n) {
    ensure_desktop();
    for (int i = 0; i < n; i++) normalize(&evs[i]);
    if (!nhooks && !qlen && !rit_busy) { for (int i = 0; i < n; i++) apply_event(&evs[i]); return; }
    if (qlen + n > qcap) {
        int ncap = (qlen + n) * 2; kev_t *nq = malloc(sizeof(kev_t) * (size_t)ncap);
        for (int i = 0; i < qlen; i++) nq[i] = queue[(qhead + i) % qcap];
        free(queue); queue = nq; qcap = ncap; qhead = 0;
    }
    for (int i = 0; i < n; i++) queue[(qhead + qlen++) % qcap] = evs[i];
    q_in += (unsigned long)n;
    if (!rit_started) { pthread_t th; rit_started = 1; pthread_create(&th, NULL, raw_input_thread, NULL); pthread_detach(th); }
    rit_busy = 1;
    pthread_cond_signal(&cv_input);
}

/* ---------------- user32: input and hooks ---------------- */
uint32_t SendInput(uint32_t n, const INPUT_T *inputs, int cb) {
    if (cb != (int)sizeof(INPUT_T) || !inputs) { errno = ERROR_INVALID_PARAMETER; return 0; }
    kev_t *evs = calloc(n ? n : 1, sizeof(kev_t)); int k = 0;
    for (uint32_t i = 0; i < n; i++) {
        if (inputs[i].type != 1) continue;
        const KEYBDINPUT_T *ki = &inputs[i].u.ki;
        evs[k].vk = ki->wVk; evs[k].scan = ki->wScan; evs[k].flags = ki->dwFlags; evs[k].time = ki->time;
        evs[k].extra = ki->extra; evs[k].injected = 1; k++;
    }
    pthread_mutex_lock(&mu);
    input(evs, k);
    if (!in_hook) {   /* waits (bounded) until its events have been through the hooks */
        unsigned long last = q_in; tq_t *t = find_tq(my_tid());
        struct timespec dl; clock_gettime(CLOCK_REALTIME, &dl); dl.tv_sec += HOOK_TIMEOUT_MS / 1000 + 1;
        while (q_done < last) {
            if (t) serve_hooks(t);
            if (q_done < last && pthread_cond_timedwait(&cv_idle, &mu, &dl) == ETIMEDOUT) break;
        }
    }
    pthread_mutex_unlock(&mu);
    free(evs);
    return n;
}
short GetKeyState(int vk) {
    pthread_mutex_lock(&mu); short r = (short)((key_down((unsigned)vk) ? 0x8000 : 0) | ktoggle[vk & 0xFF]); pthread_mutex_unlock(&mu); return r;
}
short GetAsyncKeyState(int vk) {
    pthread_mutex_lock(&mu); short r = (short)(key_down((unsigned)vk) ? 0x8000 : 0); pthread_mutex_unlock(&mu); return r;
}
void *GetKeyboardLayout(uint32_t tid) { (void)tid; return (void *)(uintptr_t)0x04090409; }
uint32_t MapVirtualKeyW(uint32_t code, uint32_t type) { return type == 0 || type == 4 ? vk_to_scan(code) : 0; }
int ToUnicodeEx(uint32_t vk, uint32_t scan, const uint8_t *state, uint16_t *buf, int cch, uint32_t flags, void *hkl) {
    (void)scan; (void)flags; (void)hkl;
    if (vk > 0xFF || cch < 1 || !state) return 0;
    int shift = (state[0x10] | state[0xA0] | state[0xA1]) & 0x80, ctrl = (state[0x11] | state[0xA2] | state[0xA3]) & 0x80;
    int alt = (state[0x12] | state[0xA4] | state[0xA5]) & 0x80;
    uint16_t c = vk_char(vk, shift != 0, state[0x14] & 1);
    if (ctrl && alt) return 0;
    if (ctrl) {
        if (vk >= 'A' && vk <= 'Z') c = (uint16_t)(vk - 'A' + 1);
        else if (vk == 0xDB || vk == 0xDC || vk == 0xDD) c = (uint16_t)(vk - 0xDB + 0x1B);
        else if (vk == 0x08) c = 0x7F;
        else if (vk == 0x0D) c = '\n';
        else if (vk != 0x20 && vk != 0x1B) c = 0;
    }
    if (!c) return 0;
    buf[0] = c; if (cch > 1) buf[1] = 0;
    return 1;
}

static void start_stdin_thread(void);
void *SetWindowsHookExW(int id, HOOKPROC_T fn, void *hmod, uint32_t tid) {
    (void)hmod;
    if (id != 13) { errno = ERROR_INVALID_HOOK_FILTER; return NULL; }
    if (tid != 0) { errno = ERROR_GLOBAL_ONLY_HOOK; return NULL; }
    if (!fn) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    pthread_mutex_lock(&mu);
    ensure_desktop();
    tq_t *t = my_tq();
    uintptr_t h = 0;
    if (nhooks < 64) { h = next_hook++; hooks[nhooks].id = h; hooks[nhooks].fn = fn; hooks[nhooks].tid = t->tid; nhooks++; }
    pthread_mutex_unlock(&mu);
    if (!h) { errno = 8; return NULL; }
    start_stdin_thread();
    return (void *)h;
}
int UnhookWindowsHookEx(void *h) {
    pthread_mutex_lock(&mu);
    int ok = 0;
    for (int i = 0; i < nhooks; i++)
        if (hooks[i].id == (uintptr_t)h) { remove_hook_at(i); ok = 1; break; }
    pthread_mutex_unlock(&mu);
    if (!ok) errno = ERROR_INVALID_HOOK_HANDLE;
    return ok;
}
intptr_t CallNextHookEx(void *h, int code, uintptr_t w, intptr_t l) { (void)h; (void)code; (void)w; (void)l; return 0; }

int GetMessageW(MSG_T *msg, void *hwnd, uint32_t min, uint32_t max) {
    (void)hwnd; (void)min; (void)max;
    pthread_mutex_lock(&mu);
    tq_t *t = my_tq();
    for (;;) {
        serve_hooks(t);
        if (t->nmsgs) break;
        pthread_cond_wait(&t->cv, &mu);
    }
    *msg = t->msgs[0];
    memmove(t->msgs, t->msgs + 1, sizeof(MSG_T) * (size_t)(--t->nmsgs));
    pthread_mutex_unlock(&mu);
    return msg->message == WM_QUIT ? 0 : 1;
}
int PostThreadMessageW(uint32_t tid, uint32_t m, uintptr_t w, intptr_t l) {
    pthread_mutex_lock(&mu);
    tq_t *t = find_tq(tid);
    if (!t) {   /* a live thread of this process gets its queue now */
        char path[64]; snprintf(path, sizeof path, "/proc/self/task/%u", tid);
        if (access(path, F_OK) == 0) t = new_tq(tid);
    }
    int ok = t && t->nmsgs < 256;
    if (ok) {
        MSG_T *msg = &t->msgs[t->nmsgs++];
        memset(msg, 0, sizeof *msg); msg->message = m; msg->wParam = w; msg->lParam = (uintptr_t)l; msg->time = tick();
        pthread_cond_broadcast(&t->cv);
    }
    pthread_mutex_unlock(&mu);
    if (!ok) errno = ERROR_INVALID_THREAD_ID;
    return ok;
}

/* ---------------- user32: windows ---------------- */
void *GetForegroundWindow(void) {
    pthread_mutex_lock(&mu); ensure_desktop(); uintptr_t h = windows[fg].hwnd; pthread_mutex_unlock(&mu); return (void *)h;
}
int SetForegroundWindow(void *hwnd) {
    pthread_mutex_lock(&mu);
    ensure_desktop();
    window_t *w = find_window((uintptr_t)hwnd);
    if (w) fg = (int)(w - windows);
    pthread_mutex_unlock(&mu);
    return w != NULL;
}
int AttachThreadInput(uint32_t a, uint32_t b, int attach) { (void)a; (void)b; (void)attach; return 1; }
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid) {
    pthread_mutex_lock(&mu);
    window_t *w = find_window((uintptr_t)hwnd);
    uint32_t tid = w ? w->tid : 0;
    if (pid) *pid = w ? w->pid : 0;
    pthread_mutex_unlock(&mu);
    if (!w) errno = ERROR_INVALID_WINDOW_HANDLE;
    return tid;
}
int GetClassNameW(void *hwnd, uint16_t *buf, int max) {
    pthread_mutex_lock(&mu);
    window_t *w = find_window((uintptr_t)hwnd);
    int n = 0;
    if (w && max > 0) { u16copy(buf, w->cls, max); n = u16len(buf); }
    pthread_mutex_unlock(&mu);
    if (!w) errno = ERROR_INVALID_WINDOW_HANDLE;
    return n;
}
/* The modelled windows have no child windows. */
void *FindWindowExW(void *parent, void *after, const uint16_t *cls, const uint16_t *title) {
    (void)parent; (void)after; (void)cls; (void)title; errno = 0; return NULL;
}
int GetGUIThreadInfo(uint32_t tid, GUITHREADINFO_T *info) {
    if (!info || info->cbSize != sizeof(GUITHREADINFO_T)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    pthread_mutex_lock(&mu);
    ensure_desktop();
    window_t *w = windows[fg].tid == tid || tid == 0 ? &windows[fg] : NULL;
    if (w) {
        memset(info, 0, sizeof *info); info->cbSize = sizeof *info;
        info->hwndActive = info->hwndFocus = info->hwndCaret = w->hwnd;
    }
    pthread_mutex_unlock(&mu);
    if (!w) errno = ERROR_INVALID_THREAD_ID;
    return w != NULL;
}
/* Messages to a window act on the field the way an edit control answers them. */
intptr_t SendMessageTimeoutW(void *hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam, uint32_t flags, uint32_t timeout,
                             uintptr_t *result) {
    (void)lparam; (void)flags; (void)timeout;
    pthread_mutex_lock(&mu);
    window_t *w = find_window((uintptr_t)hwnd);
    uintptr_t r = 0;
    if (w) {
        switch (msg) {
        case WM_GETTEXTLENGTH: r = (uintptr_t)flen; break;
        case EM_GETSEL: {
            int lo = fcaret < fanchor ? fcaret : fanchor, hi = fcaret < fanchor ? fanchor : fcaret;
            r = (uintptr_t)(((uint32_t)hi << 16) | (uint32_t)lo); break;
        }
        case WM_PASTE: field_paste(); break;
        case WM_KEYDOWN: field_key((unsigned)wparam & 0xFF); break;
        case SCI_DELETEBACK: {
            uint16_t sci[16]; ascii_to_u16(sci, "Scintilla", 16);
            if (memcmp(w->cls, sci, 20) == 0 && !field_delete_selection() && fcaret > 0) field_delete_range(fcaret - 1, fcaret);
            break;
        }
        }
    }
    pthread_mutex_unlock(&mu);
    if (result) *result = r;
    if (!w) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
    return 1;
}
int InSendMessage(void) { return 0; }
int ReplyMessage(intptr_t r) { (void)r; return 0; }
int IsHungAppWindow(void *hwnd) { (void)hwnd; return 0; }

/* ---------------- kernel32 ---------------- */
uint32_t GetCurrentThreadId(void) { return my_tid(); }
void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }
int IsDebuggerPresent(void) { return 0; }
static void *exception_filter;
void *SetUnhandledExceptionFilter(void *filter) {
    return __atomic_exchange_n(&exception_filter, filter, __ATOMIC_SEQ_CST);
}
/* No module of the modelled processes is loaded here; NULL names this program. */
void *GetModuleHandleW(const uint16_t *name) {
    if (!name) return (void *)(uintptr_t)0x400000;
    errno = ERROR_MOD_NOT_FOUND; return NULL;
}
int K32GetModuleInformation(void *proc, void *mod, MODULEINFO_T *info, uint32_t cb) {
    (void)proc; (void)mod; (void)info; (void)cb; errno = ERROR_INVALID_HANDLE; return 0;
}
/* Process handles: only the processes of the modelled windows can be opened. */
static uint32_t phandles[64];
void *OpenProcess(uint32_t access, int inherit, uint32_t pid) {
    (void)access; (void)inherit;
    pthread_mutex_lock(&mu);
    int found = 0, slot = -1;
    for (int i = 0; i < nwindows; i++) if (windows[i].pid == pid) found = 1;
    for (int i = 0; found && i < 64 && slot < 0; i++) if (!phandles[i]) slot = i;
    if (slot >= 0) phandles[slot] = pid;
    pthread_mutex_unlock(&mu);
    if (slot < 0) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    return (void *)(uintptr_t)(0x4000 + 4 * slot);
}
static int phandle_slot(void *h) {
    uintptr_t v = (uintptr_t)h;
    if (v < 0x4000 || v >= 0x4000 + 4 * 64 || (v & 3)) return -1;
    int s = (int)((v - 0x4000) / 4);
    return phandles[s] ? s : -1;
}
int QueryFullProcessImageNameW(void *h, uint32_t flags, uint16_t *buf, uint32_t *size) {
    (void)flags;
    char path[300] = "";
    pthread_mutex_lock(&mu);
    int s = phandle_slot(h);
    if (s >= 0) for (int i = 0; i < nwindows; i++)
        /* forward slashes (Windows takes both) so that Mono's Path on Linux splits the name off */
        if (windows[i].pid == phandles[s]) { snprintf(path, sizeof path, "C:/Program Files/%s", windows[i].proc); break; }
    pthread_mutex_unlock(&mu);
    if (!path[0]) { errno = ERROR_INVALID_HANDLE; return 0; }
    uint32_t n = (uint32_t)strlen(path);
    if (!size || *size <= n) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    ascii_to_u16(buf, path, (int)n + 1); *size = n;
    return 1;
}
int CloseHandle(void *h) {
    pthread_mutex_lock(&mu);
    int s = phandle_slot(h);
    if (s >= 0) phandles[s] = 0;
    pthread_mutex_unlock(&mu);
    if (s < 0) { errno = ERROR_INVALID_HANDLE; return 0; }
    return 1;
}

/* ---------------- advapi32, ole32, oleaut32 ---------------- */
/* Scripts run under a restricted token: this desktop grants no process token. */
int OpenProcessToken(void *proc, uint32_t access, void **token) {
    (void)proc; (void)access; if (token) *token = NULL; errno = ERROR_ACCESS_DENIED; return 0;
}
/* No COM server (no Office) is registered or running here. */
int32_t CLSIDFromProgID(const uint16_t *progid, void *clsid) {
    (void)progid; if (clsid) memset(clsid, 0, 16); return (int32_t)0x800401F3; /* CO_E_CLASSSTRING */
}
int32_t GetActiveObject(const void *clsid, void *reserved, void **unk) {
    (void)clsid; (void)reserved; if (unk) *unk = NULL; return (int32_t)0x800401E3; /* MK_E_UNAVAILABLE */
}

/* ---------------- driver exports (tests/Support/Desktop.cs, standard input) ---------------- */
void winstub_reset(void) {
    pthread_mutex_lock(&mu);
    generation++;
    q_done += (unsigned long)qlen; qlen = 0; qhead = 0; pthread_cond_broadcast(&cv_idle);
    flen = fcaret = fanchor = 0; fversion++;
    clip_clear(); clip_open_tid = 0; clip_open_hwnd = 0; clip_owner = 0; clip_seq++;
    memset(kdown, 0, sizeof kdown); memset(ktoggle, 0, sizeof ktoggle);
    nwindows = 0; ensure_desktop();
    pthread_mutex_unlock(&mu);
}
void winstub_set_field(const uint16_t *text, int caret) {
    pthread_mutex_lock(&mu);
    flen = fcaret = fanchor = 0;
    int n = u16len(text);
    field_insert(text ? text : (const uint16_t *)u"", n);
    field_move(caret < 0 || caret > n ? n : caret, 0);
    pthread_mutex_unlock(&mu);
}
/* Copies up to cap units of the field; returns its length. */
int winstub_get_field(uint16_t *buf, int cap) {
    pthread_mutex_lock(&mu);
    int n = flen;
    if (buf && cap > 0) memcpy(buf, ftext, (size_t)(n < cap ? n : cap) * 2);
    pthread_mutex_unlock(&mu);
    return n;
}
int winstub_get_caret(void) { pthread_mutex_lock(&mu); int c = fcaret; pthread_mutex_unlock(&mu); return c; }

static void user_key(kev_t *evs, int *k, unsigned vk, int up) {
    memset(&evs[*k], 0, sizeof evs[*k]);
    evs[*k].vk = (uint16_t)vk; evs[*k].flags = (up ? KEYEVENTF_KEYUP : 0) | (is_extended_vk(vk) ? KEYEVENTF_EXTENDEDKEY : 0);
    (*k)++;
}
int winstub_wait_idle(int timeout_ms);
/* A user's keystroke: queued, then (a person being slower than the hooks) given time to be handled, and whatever
 * input the hooks sent in answer, before the next one. */
static void user_input(kev_t *evs, int n) {
    pthread_mutex_lock(&mu);
    input(evs, n);
    pthread_mutex_unlock(&mu);
    winstub_wait_idle(HOOK_TIMEOUT_MS);
}
/* Types text as a user: US-layout keys (with Shift where needed), other characters as Unicode packets. */
static void type_units(const uint16_t *s, int n) {
    for (int i = 0; i < n; i++) {
        kev_t evs[4]; int k = 0;
        if (s[i] == '\r' && i + 1 < n && s[i + 1] == '\n') continue;   /* "\r\n" is one Return */
        int v = char_to_vk(s[i]);
        if (v < 0) {
            for (int up = 0; up <= 1; up++) {
                memset(&evs[k], 0, sizeof evs[k]); evs[k].scan = s[i];
                evs[k].flags = KEYEVENTF_UNICODE | (up ? KEYEVENTF_KEYUP : 0); k++;
            }
        } else {
            int shift = (v >> 8) & 1;
            if (shift) user_key(evs, &k, 0xA0, 0);
            user_key(evs, &k, (unsigned)v & 0xFF, 0);
            user_key(evs, &k, (unsigned)v & 0xFF, 1);
            if (shift) user_key(evs, &k, 0xA0, 1);
        }
        user_input(evs, k);
    }
}
void winstub_type(const uint16_t *text) { type_units(text, u16len(text)); }
void winstub_key(int vk, int down) {
    kev_t e; int k = 0;
    user_key(&e, &k, (unsigned)vk, !down);
    user_input(&e, 1);
}
/* Waits until every queued event has been through the hooks and the field; 1 when idle in time. */
int winstub_wait_idle(int timeout_ms) {
    struct timespec dl; clock_gettime(CLOCK_REALTIME, &dl);
    dl.tv_sec += timeout_ms / 1000; dl.tv_nsec += (long)(timeout_ms % 1000) * 1000000L;
    if (dl.tv_nsec >= 1000000000L) { dl.tv_sec++; dl.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&mu);
    while ((qlen || rit_busy) && pthread_cond_timedwait(&cv_idle, &mu, &dl) != ETIMEDOUT) {}
    int idle = !qlen && !rit_busy;
    pthread_mutex_unlock(&mu);
    return idle;
}
/* Copies the clipboard's CF_UNICODETEXT; returns its length, or -1 when it holds none. */
int winstub_get_clipboard_text(uint16_t *buf, int cap) {
    pthread_mutex_lock(&mu);
    int n; const uint16_t *s = clip_text(&n);
    if (s && buf && cap > 0) memcpy(buf, s, (size_t)(n < cap ? n : cap) * 2);
    pthread_mutex_unlock(&mu);
    return n;
}
/* Another application puts text on the clipboard (NULL empties it). */
void winstub_set_clipboard_text(const uint16_t *text) {
    pthread_mutex_lock(&mu);
    clip_clear(); clip_owner = 0; clip_seq++;
    if (text) {
        int n = u16len(text);
        void *h = GlobalAlloc(GMEM_MOVEABLE, (size_t)(n + 1) * 2);
        memcpy((gmem_t *)h + 1, text, (size_t)(n + 1) * 2);
        clip_set(CF_UNICODETEXT, h);
    }
    pthread_mutex_unlock(&mu);
}
void winstub_set_foreground(const uint16_t *cls, const uint16_t *process) {
    char proc[128]; int i = 0;
    for (; process && process[i] && i < 127; i++) proc[i] = (char)(process[i] < 128 ? process[i] : '?');
    proc[i] = 0;
    pthread_mutex_lock(&mu);
    ensure_desktop();
    add_window(cls, proc);
    pthread_mutex_unlock(&mu);
}

/* ---------------- standard input ---------------- */
static void write_field_line(void) {
    pthread_mutex_lock(&mu);
    size_t cap = (size_t)flen * 3 + 2, o = 0; char *out = malloc(cap);
    for (int i = 0; i < flen; i++) {
        uint32_t c = ftext[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < flen && ftext[i + 1] >= 0xDC00 && ftext[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (ftext[++i] - 0xDC00);
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out = realloc(out, cap += 4); out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o++] = '\n';
    pthread_mutex_unlock(&mu);
    for (size_t w = 0; w < o;) { ssize_t r = write(1, out + w, o - w); if (r <= 0) break; w += (size_t)r; }
    free(out);
}
/* Each line's characters are typed (the line end is not); once the input is idle and the field has not changed
 * for half a second (an expansion runs after the hook saw its trigger; at most 10 s), the field is written out. */
static void *stdin_thread(void *arg) {
    (void)arg;
    char *line = NULL; size_t cap = 0; ssize_t len;
    while ((len = getline(&line, &cap, stdin)) >= 0) {
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r')) len--;
        uint16_t *u = malloc(sizeof(uint16_t) * (size_t)(len * 2 + 1)); int n = 0;
        for (ssize_t i = 0; i < len;) {
            unsigned char b = (unsigned char)line[i]; uint32_t c; int extra;
            if (b < 0x80) { c = b; extra = 0; } else if (b >> 5 == 6) { c = b & 0x1F; extra = 1; }
            else if (b >> 4 == 14) { c = b & 0x0F; extra = 2; } else { c = b & 0x07; extra = 3; }
            i++;
            for (; extra > 0 && i < len; extra--, i++) c = (c << 6) | ((unsigned char)line[i] & 0x3F);
            if (c >= 0x10000) { c -= 0x10000; u[n++] = (uint16_t)(0xD800 + (c >> 10)); u[n++] = (uint16_t)(0xDC00 + (c & 0x3FF)); }
            else u[n++] = (uint16_t)c;
        }
        type_units(u, n);
        free(u);
        for (int waited = 0; waited < 10000; waited += 500) {
            winstub_wait_idle(10000);
            pthread_mutex_lock(&mu); unsigned long v = fversion; pthread_mutex_unlock(&mu);
            usleep(500000);
            pthread_mutex_lock(&mu); int quiet = v == fversion && !qlen && !rit_busy; pthread_mutex_unlock(&mu);
            if (quiet) break;
        }
        write_field_line();
    }
    free(line);
    return NULL;
}
static void start_stdin_thread(void) {
    static int started;
    const char *env = getenv("WINSTUB_STDIN");
    if (!env || strcmp(env, "1") != 0 || __sync_lock_test_and_set(&started, 1)) return;
    pthread_t th; pthread_create(&th, NULL, stdin_thread, NULL); pthread_detach(th);
}
