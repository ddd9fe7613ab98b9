/*
 * win32stub.c - a stand-in for the Windows user32, kernel32, dwmapi and psapi functions that
 * WelveVo calls through DllImport, used on Linux/Mono. Mono's dllmap entries in WelveVo.exe.config
 * send "user32.dll" (and the others) to this library, libwin32stub.so.
 *
 * It is a plain stand-in, not an emulation of Windows:
 *  - it keeps the physical key state, the registered hotkeys, the chain of low-level keyboard
 *    hooks, the win-event hooks and the foreground process;
 *  - it maps keys with the US layout;
 *  - SendInput does not type anywhere: each injected event becomes one readable line in the file
 *    named by the environment variable WELVEVO_INPUT_LOG (nothing is written when it is unset);
 *    injected events change no key state and run no hooks;
 *  - the stub_* exports stand for the person at the keyboard: stub_key presses or releases a
 *    key, stub_set_foreground brings a process to the front.
 * Hooks run on the thread that calls stub_key / stub_set_foreground. Errors are reported through
 * errno, which Mono hands to Marshal.GetLastWin32Error for SetLastError=true imports.
 *
 * Build: gcc -shared -fPIC -pthread -o libwin32stub.so win32stub.c
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

typedef int32_t BOOL;
typedef intptr_t (*HOOKPROC)(int code, intptr_t wParam, intptr_t lParam);
typedef void (*WINEVENTPROC)(void *hook, uint32_t event, void *hwnd, int32_t idObject,
                             int32_t idChild, uint32_t thread, uint32_t time);

/* Windows' own layouts of the structures passed in, for 64-bit. */
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } KEYBDINPUT;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;

enum {
    WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105,
    LLKHF_EXTENDED = 0x01, LLKHF_ALTDOWN = 0x20, LLKHF_UP = 0x80,
    KEYEVENTF_EXTENDEDKEY = 1, KEYEVENTF_KEYUP = 2, KEYEVENTF_UNICODE = 4,
    MOD_ALT = 1, MOD_CONTROL = 2, MOD_SHIFT = 4, MOD_WIN = 8, MOD_NOREPEAT = 0x4000,
    EVENT_SYSTEM_FOREGROUND = 3, MOVEFILE_DELAY_UNTIL_REBOOT = 4,
    ERROR_INVALID_PARAMETER = 87, ERROR_NOT_SUPPORTED = 50, ERROR_INVALID_HOOK_HANDLE = 1404,
    ERROR_HOTKEY_ALREADY_REGISTERED = 1409, ERROR_HOTKEY_NOT_REGISTERED = 1419,
    ERROR_INVALID_HOOK_FILTER = 1426,
};

/* A process's window is its pid under a tag no real (32-bit X11) window id carries. */
#define FAKE_HWND_TAG ((intptr_t)0x7E00 << 32)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned char key_down[256], key_toggled[256];
static uint32_t foreground_pid;
static intptr_t next_handle = 0x1000;

typedef struct { intptr_t handle; HOOKPROC proc; } kbhook;
static kbhook kb_hooks[64];   /* index 0 is the front of the chain */
static int kb_count;

typedef struct { intptr_t handle; uint32_t min, max; WINEVENTPROC proc; } winhook;
static winhook win_hooks[64];
static int win_count;

typedef struct { intptr_t hwnd; int id; uint32_t mods, vk; int norepeat; } hotkey;
static hotkey hotkeys[256];
static int hotkey_count;

static uint32_t tick(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

/* The generic Shift/Ctrl/Alt codes count as held while either side is. Call under the lock. */
static int is_down(int vk)
{
    vk &= 0xFF;
    if (vk == 0x10) return key_down[0x10] || key_down[0xA0] || key_down[0xA1];
    if (vk == 0x11) return key_down[0x11] || key_down[0xA2] || key_down[0xA3];
    if (vk == 0x12) return key_down[0x12] || key_down[0xA4] || key_down[0xA5];
    return key_down[vk];
}

/* ------------------------------------------------------------------ US layout */

static const unsigned char letter_scan[26] = {
    0x1E, 0x30, 0x2E, 0x20, 0x12, 0x21, 0x22, 0x23, 0x17, 0x24, 0x25, 0x26, 0x32,
    0x31, 0x18, 0x19, 0x10, 0x13, 0x1F, 0x14, 0x16, 0x2F, 0x11, 0x2D, 0x15, 0x2C };

/* OEM punctuation keys: vk, scan code, plain character, shifted character. */
static const struct { unsigned char vk, scan; char plain, shifted; } oem[] = {
    {0xBA, 0x27, ';', ':'}, {0xBB, 0x0D, '=', '+'}, {0xBC, 0x33, ',', '<'}, {0xBD, 0x0C, '-', '_'},
    {0xBE, 0x34, '.', '>'}, {0xBF, 0x35, '/', '?'}, {0xC0, 0x29, '`', '~'}, {0xDB, 0x1A, '[', '{'},
    {0xDC, 0x2B, '\\', '|'}, {0xDD, 0x1B, ']', '}'}, {0xDE, 0x28, '\'', '"'} };
#define OEM_COUNT (int)(sizeof oem / sizeof oem[0])

static const char digit_shifted[] = ")!@#$%^&*(";

static uint32_t vk_to_scan(uint32_t vk)
{
    static const unsigned char numpad[10] = { 0x52, 0x4F, 0x50, 0x51, 0x4B, 0x4C, 0x4D, 0x47, 0x48, 0x49 };
    if (vk >= 0x41 && vk <= 0x5A) return letter_scan[vk - 0x41];
    if (vk == 0x30) return 0x0B;
    if (vk >= 0x31 && vk <= 0x39) return vk - 0x31 + 0x02;
    if (vk >= 0x60 && vk <= 0x69) return numpad[vk - 0x60];
    if (vk >= 0x70 && vk <= 0x79) return vk - 0x70 + 0x3B;          /* F1-F10 */
    if (vk >= 0x7C && vk <= 0x86) return vk - 0x7C + 0x64;          /* F13-F23 */
    for (int i = 0; i < OEM_COUNT; i++) if (oem[i].vk == vk) return oem[i].scan;
    switch (vk) {
    case 0x08: return 0x0E; case 0x09: return 0x0F; case 0x0D: return 0x1C; case 0x10: return 0x2A;
    case 0x11: return 0x1D; case 0x12: return 0x38; case 0x13: return 0x45; case 0x14: return 0x3A;
    case 0x1B: return 0x01; case 0x20: return 0x39; case 0x21: return 0x49; case 0x22: return 0x51;
    case 0x23: return 0x4F; case 0x24: return 0x47; case 0x25: return 0x4B; case 0x26: return 0x48;
    case 0x27: return 0x4D; case 0x28: return 0x50; case 0x2C: return 0x54; case 0x2D: return 0x52;
    case 0x2E: return 0x53; case 0x5B: return 0x5B; case 0x5C: return 0x5C; case 0x5D: return 0x5D;
    case 0x6A: return 0x37; case 0x6B: return 0x4E; case 0x6D: return 0x4A; case 0x6E: return 0x53;
    case 0x6F: return 0x35; case 0x7A: return 0x57; case 0x7B: return 0x58; case 0x87: return 0x76;
    case 0x90: return 0x45; case 0x91: return 0x46; case 0xA0: return 0x2A; case 0xA1: return 0x36;
    case 0xA2: case 0xA3: return 0x1D; case 0xA4: case 0xA5: return 0x38; case 0xE2: return 0x56;
    }
    return 0;
}

/* The unshifted character a key gives (upper case for letters, as Windows reports it). */
static uint32_t vk_to_char(uint32_t vk)
{
    if ((vk >= 0x30 && vk <= 0x39) || (vk >= 0x41 && vk <= 0x5A)) return vk;
    if (vk >= 0x60 && vk <= 0x69) return '0' + vk - 0x60;
    for (int i = 0; i < OEM_COUNT; i++) if (oem[i].vk == vk) return (unsigned char)oem[i].plain;
    switch (vk) {
    case 0x08: case 0x09: case 0x0D: case 0x1B: return vk;
    case 0x20: return ' '; case 0x6A: return '*'; case 0x6B: return '+'; case 0x6D: return '-';
    case 0x6E: return '.'; case 0x6F: return '/';
    }
    return 0;
}

static uint32_t map_key(uint32_t code, uint32_t type)
{
    if (type == 0) return vk_to_scan(code);   /* MAPVK_VK_TO_VSC */
    if (type == 2) return vk_to_char(code);   /* MAPVK_VK_TO_CHAR */
    return 0;
}

EXPORT uint32_t MapVirtualKey(uint32_t code, uint32_t type) { return map_key(code, type); }
EXPORT uint32_t MapVirtualKeyEx(uint32_t code, uint32_t type, void *hkl) { (void)hkl; return map_key(code, type); }

/* The key for a character: vk in the low byte, 1 (Shift) in the high byte; -1 when the US layout has none. */
EXPORT int16_t VkKeyScanEx(uint16_t ch, void *hkl)
{
    (void)hkl;
    if (ch >= 'a' && ch <= 'z') return (int16_t)(ch - 'a' + 0x41);
    if (ch >= 'A' && ch <= 'Z') return (int16_t)(0x100 | ch);
    if (ch >= '0' && ch <= '9') return (int16_t)ch;
    if (ch == ' ') return 0x20;
    for (int i = 0; i < 10; i++) if (digit_shifted[i] == ch) return (int16_t)(0x100 | (0x30 + i));
    for (int i = 0; i < OEM_COUNT; i++) {
        if (oem[i].plain == ch) return oem[i].vk;
        if (oem[i].shifted == ch) return (int16_t)(0x100 | oem[i].vk);
    }
    return -1;
}

/* Every thread types with US English. */
EXPORT void *GetKeyboardLayout(uint32_t thread) { (void)thread; return (void *)(intptr_t)0x04090409; }

/* ------------------------------------------------------------------ key state */

EXPORT int16_t GetAsyncKeyState(int vk)
{
    pthread_mutex_lock(&lock);
    int16_t r = is_down(vk) ? (int16_t)0x8000 : 0;
    pthread_mutex_unlock(&lock);
    return r;
}

/* High bit: held; bit 0: toggled (Caps Lock on), flipped by each press as on Windows. */
EXPORT int16_t GetKeyState(int vk)
{
    pthread_mutex_lock(&lock);
    int16_t r = (int16_t)((is_down(vk) ? 0x8000 : 0) | key_toggled[vk & 0xFF]);
    pthread_mutex_unlock(&lock);
    return r;
}

/* ------------------------------------------------------------------ low-level keyboard hooks */

EXPORT void *SetWindowsHookEx(int id, HOOKPROC proc, void *module, uint32_t thread)
{
    (void)module; (void)thread;
    if (id != WH_KEYBOARD_LL || !proc) { errno = ERROR_INVALID_HOOK_FILTER; return NULL; }
    pthread_mutex_lock(&lock);
    intptr_t h = 0;
    if (kb_count < 64) {
        /* The newest hook runs first, as on Windows. */
        memmove(&kb_hooks[1], &kb_hooks[0], kb_count * sizeof(kbhook));
        kb_hooks[0] = (kbhook){ h = next_handle++, proc };
        kb_count++;
    }
    pthread_mutex_unlock(&lock);
    if (!h) errno = ERROR_NOT_SUPPORTED;
    return (void *)h;
}

EXPORT BOOL UnhookWindowsHookEx(void *hhk)
{
    BOOL found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < kb_count; i++)
        if (kb_hooks[i].handle == (intptr_t)hhk) {
            memmove(&kb_hooks[i], &kb_hooks[i + 1], (kb_count - i - 1) * sizeof(kbhook));
            kb_count--; found = 1; break;
        }
    pthread_mutex_unlock(&lock);
    if (!found) errno = ERROR_INVALID_HOOK_HANDLE;
    return found;
}

/* The chain being run on this thread: a copy taken when the event began, and the position in it. */
typedef struct { HOOKPROC procs[64]; int count, at; } chain;
static __thread chain *running;

static intptr_t call_from(chain *c, int i, int code, intptr_t wParam, intptr_t lParam)
{
    if (i >= c->count) return 0;
    int saved = c->at;
    c->at = i;
    intptr_t r = c->procs[i](code, wParam, lParam);
    c->at = saved;
    return r;
}

/* Like Windows, the handle is not needed: the next hook is the one after the hook now running on
   this thread. Outside an event, or at the end of the chain, the result is 0 (pass the key on). */
EXPORT intptr_t CallNextHookEx(void *hhk, int code, intptr_t wParam, intptr_t lParam)
{
    (void)hhk;
    chain *c = running;
    return c ? call_from(c, c->at + 1, code, wParam, lParam) : 0;
}

/* ------------------------------------------------------------------ hotkeys */

EXPORT BOOL RegisterHotKey(void *hwnd, int id, uint32_t mods, uint32_t vk)
{
    BOOL ok = 0;
    uint32_t m = mods & (MOD_ALT | MOD_CONTROL | MOD_SHIFT | MOD_WIN);
    pthread_mutex_lock(&lock);
    int taken = 0;
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].mods == m && hotkeys[i].vk == vk) taken = 1;
    if (taken) errno = ERROR_HOTKEY_ALREADY_REGISTERED;
    else if (hotkey_count == 256) errno = ERROR_NOT_SUPPORTED;
    else { hotkeys[hotkey_count++] = (hotkey){ (intptr_t)hwnd, id, m, vk, (mods & MOD_NOREPEAT) != 0 }; ok = 1; }
    pthread_mutex_unlock(&lock);
    return ok;
}

EXPORT BOOL UnregisterHotKey(void *hwnd, int id)
{
    BOOL found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].hwnd == (intptr_t)hwnd && hotkeys[i].id == id) {
            hotkeys[i--] = hotkeys[--hotkey_count]; found = 1;
        }
    pthread_mutex_unlock(&lock);
    if (!found) errno = ERROR_HOTKEY_NOT_REGISTERED;
    return found;
}

/* ------------------------------------------------------------------ injected input */

EXPORT uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT) || !inputs) { errno = ERROR_INVALID_PARAMETER; return 0; }
    const char *path = getenv("WELVEVO_INPUT_LOG");
    pthread_mutex_lock(&lock);
    FILE *f = path && *path ? fopen(path, "a") : NULL;
    for (uint32_t i = 0; f && i < count; i++) {
        const KEYBDINPUT *k = &inputs[i].u.ki;
        const char *dir = (k->dwFlags & KEYEVENTF_KEYUP) ? "up" : "down";
        if (inputs[i].type != 1) fprintf(f, "input type=%u\n", inputs[i].type);
        else if (k->dwFlags & KEYEVENTF_UNICODE) fprintf(f, "unicode U+%04X %s\n", k->wScan, dir);
        else fprintf(f, "key vk=0x%02x %s scan=0x%02x%s\n", k->wVk, dir, k->wScan,
                     (k->dwFlags & KEYEVENTF_EXTENDEDKEY) ? " ext" : "");
    }
    if (f) fclose(f);
    pthread_mutex_unlock(&lock);
    return count;
}

/* ------------------------------------------------------------------ foreground window */

EXPORT void *GetForegroundWindow(void)
{
    pthread_mutex_lock(&lock);
    uint32_t pid = foreground_pid;
    pthread_mutex_unlock(&lock);
    return pid ? (void *)(FAKE_HWND_TAG | pid) : NULL;
}

/* The thread id reported is the pid: each stand-in window belongs to its process's main thread. */
EXPORT uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    intptr_t h = (intptr_t)hwnd;
    uint32_t p = (h & ~(intptr_t)0xFFFFFFFF) == FAKE_HWND_TAG ? (uint32_t)h : 0;
    if (pid) *pid = p;
    return p;
}

EXPORT BOOL IsWindowVisible(void *hwnd) { return ((intptr_t)hwnd & ~(intptr_t)0xFFFFFFFF) == FAKE_HWND_TAG; }

EXPORT void *SetWinEventHook(uint32_t min, uint32_t max, void *module, WINEVENTPROC proc,
                             uint32_t pid, uint32_t thread, uint32_t flags)
{
    (void)module; (void)pid; (void)thread; (void)flags;
    if (!proc) return NULL;
    pthread_mutex_lock(&lock);
    intptr_t h = 0;
    if (win_count < 64) win_hooks[win_count++] = (winhook){ h = next_handle++, min, max, proc };
    pthread_mutex_unlock(&lock);
    return (void *)h;
}

EXPORT BOOL UnhookWinEvent(void *hook)
{
    BOOL found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < win_count; i++)
        if (win_hooks[i].handle == (intptr_t)hook) { win_hooks[i] = win_hooks[--win_count]; found = 1; break; }
    pthread_mutex_unlock(&lock);
    return found;
}

/* ------------------------------------------------------------------ kernel32, dwmapi, psapi */

/* Any non-zero module handle satisfies the hook calls. */
EXPORT void *GetModuleHandle(const void *name) { (void)name; return (void *)(intptr_t)0x400000; }

/* Only the delayed form is used (remove at the next restart); there is no restart here, so it is
   accepted and nothing is done. */
EXPORT BOOL MoveFileEx(const uint16_t *existing, const uint16_t *new_name, int flags)
{
    (void)existing; (void)new_name;
    if (flags & MOVEFILE_DELAY_UNTIL_REBOOT) return 1;
    errno = ERROR_NOT_SUPPORTED;
    return 0;
}

EXPORT BOOL EmptyWorkingSet(void *process) { (void)process; return 1; }

/* Window attributes (dark title bar and the like) have no X11 meaning: S_OK and nothing done. */
EXPORT int32_t DwmSetWindowAttribute(void *hwnd, int attr, const int32_t *value, int size)
{ (void)hwnd; (void)attr; (void)value; (void)size; return 0; }

/* ------------------------------------------------------------------ the person at the keyboard */

/*
 * Presses (down != 0) or releases a key: updates the key state, runs the low-level keyboard hook
 * chain on this thread and, for a key-down no hook swallowed, reports the registered hotkey it
 * raises through *hotkey_hwnd / *hotkey_id (0 / 0 when none; either may be NULL). Holding a key
 * down again is an auto-repeat, which raises no MOD_NOREPEAT hotkey.
 * Returns 1 when a hook swallowed the key, 0 when it went on to the application.
 */
EXPORT int stub_key(int vk, int down, intptr_t *hotkey_hwnd, int *hotkey_id)
{
    vk &= 0xFF;
    chain c = { .at = -1 };
    KBDLLHOOKSTRUCT ev = { (uint32_t)vk, vk_to_scan(vk), 0, tick(), 0 };
    int repeat, alt, ctrl;
    uint32_t mods;

    pthread_mutex_lock(&lock);
    repeat = down && key_down[vk];
    if (down && !repeat) key_toggled[vk] ^= 1;
    key_down[vk] = down != 0;
    alt = is_down(0x12); ctrl = is_down(0x11);
    mods = (alt ? MOD_ALT : 0) | (ctrl ? MOD_CONTROL : 0) | (is_down(0x10) ? MOD_SHIFT : 0)
         | (key_down[0x5B] || key_down[0x5C] ? MOD_WIN : 0);
    c.count = kb_count;
    for (int i = 0; i < kb_count; i++) c.procs[i] = kb_hooks[i].proc;
    pthread_mutex_unlock(&lock);

    switch (vk) {
    case 0x21: case 0x22: case 0x23: case 0x24: case 0x25: case 0x26: case 0x27: case 0x28:
    case 0x2D: case 0x2E: case 0x5B: case 0x5C: case 0x5D: case 0x6F: case 0x90: case 0xA3: case 0xA5:
        ev.flags |= LLKHF_EXTENDED;
    }
    if (alt) ev.flags |= LLKHF_ALTDOWN;
    if (!down) ev.flags |= LLKHF_UP;
    int sys = alt && !ctrl;
    intptr_t msg = down ? (sys ? WM_SYSKEYDOWN : WM_KEYDOWN) : (sys ? WM_SYSKEYUP : WM_KEYUP);

    chain *outer = running;
    running = &c;
    int swallowed = call_from(&c, 0, 0 /* HC_ACTION */, msg, (intptr_t)&ev) != 0;
    running = outer;

    intptr_t hwnd = 0;
    int id = 0;
    if (down && !swallowed) {
        pthread_mutex_lock(&lock);
        for (int i = 0; i < hotkey_count; i++)
            if (hotkeys[i].vk == (uint32_t)vk && hotkeys[i].mods == mods) {
                if (!repeat || !hotkeys[i].norepeat) { hwnd = hotkeys[i].hwnd; id = hotkeys[i].id; }
                break;
            }
        pthread_mutex_unlock(&lock);
    }
    if (hotkey_hwnd) *hotkey_hwnd = hwnd;
    if (hotkey_id) *hotkey_id = id;
    return swallowed;
}

/* Brings the process to the foreground (0: no foreground window) and runs the foreground
   win-event hooks on this thread. */
EXPORT void stub_set_foreground(int pid)
{
    WINEVENTPROC procs[64];
    intptr_t handles[64];
    int n = 0;
    pthread_mutex_lock(&lock);
    foreground_pid = (uint32_t)pid;
    for (int i = 0; i < win_count; i++)
        if (win_hooks[i].min <= EVENT_SYSTEM_FOREGROUND && EVENT_SYSTEM_FOREGROUND <= win_hooks[i].max) {
            procs[n] = win_hooks[i].proc; handles[n++] = win_hooks[i].handle;
        }
    pthread_mutex_unlock(&lock);
    void *hwnd = GetForegroundWindow();
    for (int i = 0; i < n; i++)
        procs[i]((void *)handles[i], EVENT_SYSTEM_FOREGROUND, hwnd, 0, 0, (uint32_t)pid, tick());
}
