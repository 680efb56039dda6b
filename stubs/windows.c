/*
 * Stand-in for Windows itself, which these machines lack. Built two ways by stubs/windows:
 *  - as libuser32.so, libdwmapi.so, libuxtheme.so, libshell32.so and libole32.so, the DLL
 *    functions the program imports (Mono loads libX.so for X.dll): SystemParametersInfoW,
 *    EnumWindows, GetClassNameW, SendMessageTimeoutW, DwmSetWindowAttribute,
 *    SetWindowThemeAttribute, SHChangeNotify, and CoCreateInstance serving only the shell link
 *    class (IShellLinkW and IPersistFile; Save writes a text link file naming its target);
 *  - with -DEXPLORER as explorer.exe: with no argument it is the shell and runs until ended, with
 *    a folder it opens a folder window (class CabinetWClass) in the running shell;
 *  - with -DSHELL_OPEN as libshellopen.so, preloaded, for the shell's opening of a web address:
 *    Mono's Process.Start with UseShellExecute looks for the address as a program and never
 *    reaches a URL handler, so here an http(s) address passes as a program that runs the
 *    stand-in xdg-open, which records it.
 * The desktop lives in plain files under $WINDOWS_STUB_STATE:
 *    iconmetrics, nonclientmetrics  the two font-metrics structures (Segoe UI 9 pt at first)
 *    shell.pid                      the running shell
 *    windows                        "HWND SHELLPID FOLDER" lines; a window lives while its shell does
 *    attributes                     "HWND dwm ATTRIBUTE VALUE" and "HWND nonclient FLAGS MASK" lines
 *    broadcasts                     the change notifications sent
 * Calls fail as Windows does: wrong sizes with ERROR_INVALID_PARAMETER or E_INVALIDARG, unknown
 * windows with ERROR_INVALID_WINDOW_HANDLE or E_HANDLE.
 */
#include <errno.h>
#include <fcntl.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#ifndef SHELL_OPEN
typedef int32_t HRESULT;
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_HANDLE ((HRESULT)0x80070006)
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define CLASS_E_NOAGGREGATION ((HRESULT)0x80040110)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_WINDOW_HANDLE 1400

static void state_path(char *out, size_t size, const char *name)
{
    const char *dir = getenv("WINDOWS_STUB_STATE");
    snprintf(out, size, "%s/%s", dir ? dir : ".", name);
}

static void append_line(const char *file, const char *line)
{
    char path[4096];
    state_path(path, sizeof path, file);
    FILE *f = fopen(path, "a");
    if (f) { fprintf(f, "%s\n", line); fclose(f); }
}

/* A shell is alive while its process runs as explorer.exe (not a zombie left by a kill). */
static int shell_alive(long pid)
{
    char path[64], buf[256];
    snprintf(path, sizeof path, "/proc/%ld/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    char *close = strrchr(buf, ')');
    return strstr(buf, "(explorer.exe)") != NULL && close && close[1] == ' ' && close[2] != 'Z';
}

/* Calls visit for every open window; stops when it returns 0. Returns the number of lines read. */
static int each_window(int (*visit)(uintptr_t hwnd, const char *folder, void *arg), void *arg)
{
    char path[4096], line[4200];
    int lines = 0;
    state_path(path, sizeof path, "windows");
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        unsigned long hwnd; long pid; int used = 0;
        lines++;
        if (sscanf(line, "%lx %ld %n", &hwnd, &pid, &used) < 2 || !shell_alive(pid)) continue;
        line[strcspn(line, "\n")] = 0;
        if (!visit((uintptr_t)hwnd, line + used, arg)) break;
    }
    fclose(f);
    return lines;
}

static int match_window(uintptr_t hwnd, const char *folder, void *arg)
{
    (void)folder;
    if (hwnd != *(uintptr_t *)arg) return 1;
    *(uintptr_t *)arg = 0;
    return 0;
}

static int window_exists(uintptr_t hwnd)
{
    uintptr_t probe = hwnd;
    if (!hwnd) return 0;
    each_window(match_window, &probe);
    return probe == 0;
}

/* ------------------------------------------------------------------ user32 */

typedef int (*WNDENUMPROC)(uintptr_t hwnd, intptr_t lparam);
struct enum_call { WNDENUMPROC proc; intptr_t lparam; };

static int enum_visit(uintptr_t hwnd, const char *folder, void *arg)
{
    (void)folder;
    struct enum_call *call = arg;
    return call->proc(hwnd, call->lparam);
}

int EnumWindows(WNDENUMPROC proc, intptr_t lparam)
{
    struct enum_call call = { proc, lparam };
    if (!proc) { errno = ERROR_INVALID_PARAMETER; return 0; }
    each_window(enum_visit, &call);
    return 1;
}

int GetClassNameW(uintptr_t hwnd, uint16_t *name, int max)
{
    static const char cls[] = "CabinetWClass";
    if (!window_exists(hwnd)) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
    if (!name || max <= 0) { errno = ERROR_INVALID_PARAMETER; return 0; }
    int n = 0;
    for (; cls[n] && n < max - 1; n++) name[n] = (uint16_t)cls[n];
    name[n] = 0;
    return n;
}

static void utf16_to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t o = 0;
    for (; in && *in && o + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00); in++; }
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

intptr_t SendMessageTimeoutW(uintptr_t hwnd, uint32_t msg, uintptr_t wparam, const uint16_t *lparam, uint32_t flags, uint32_t timeout, uintptr_t *result)
{
    char text[1024], line[1200];
    (void)wparam; (void)flags; (void)timeout;
    if (hwnd != 0xFFFF && !window_exists(hwnd)) { errno = ERROR_INVALID_WINDOW_HANDLE; return 0; }
    utf16_to_utf8(lparam, text, sizeof text);
    snprintf(line, sizeof line, "message 0x%04x to 0x%lx: %s", msg, (unsigned long)hwnd, text);
    append_line("broadcasts", line);
    if (result) *result = 0;
    return 1;
}

/* LOGFONTW is 92 bytes: height at 0, weight at 16, charset at 23, face name at 28. */
static void default_font(uint8_t *lf, int weight)
{
    static const char face[] = "Segoe UI";
    int32_t height = -12;
    memcpy(lf, &height, 4);
    memcpy(lf + 16, &weight, 4);
    lf[23] = 1;
    for (int i = 0; face[i]; i++) lf[28 + 2 * i] = (uint8_t)face[i];
}

static void put_int(uint8_t *buf, int offset, int32_t value) { memcpy(buf + offset, &value, 4); }

static void default_metrics(uint8_t *buf, uint32_t size)
{
    memset(buf, 0, size);
    put_int(buf, 0, (int32_t)size);
    if (size == 108) {
        put_int(buf, 4, 75); put_int(buf, 8, 75); put_int(buf, 12, 1);
        default_font(buf + 16, 400);
    } else {
        put_int(buf, 4, 1); put_int(buf, 8, 17); put_int(buf, 12, 17); put_int(buf, 16, 36); put_int(buf, 20, 22);
        default_font(buf + 24, 400);
        put_int(buf, 116, 22); put_int(buf, 120, 22);
        default_font(buf + 124, 400);
        put_int(buf, 216, 19); put_int(buf, 220, 19);
        default_font(buf + 224, 400);
        default_font(buf + 316, 400);
        default_font(buf + 408, 400);
        put_int(buf, 500, 4);
    }
}

int SystemParametersInfoW(uint32_t action, uint32_t param, void *pv, uint32_t winini)
{
    const char *file; uint32_t size; int set;
    switch (action) {
    case 0x2D: file = "iconmetrics"; size = 108; set = 0; break;
    case 0x2E: file = "iconmetrics"; size = 108; set = 1; break;
    case 0x29: file = "nonclientmetrics"; size = 504; set = 0; break;
    case 0x2A: file = "nonclientmetrics"; size = 504; set = 1; break;
    default: errno = ERROR_INVALID_PARAMETER; return 0;
    }
    if (!pv || param != size || *(uint32_t *)pv != size) { errno = ERROR_INVALID_PARAMETER; return 0; }
    char path[4096];
    state_path(path, sizeof path, file);
    if (set) {
        FILE *f = fopen(path, "wb");
        if (!f) return 0;
        fwrite(pv, 1, size, f);
        fclose(f);
        if (winini & 2) {
            char line[64];
            snprintf(line, sizeof line, "WM_SETTINGCHANGE for SystemParametersInfo 0x%02x", action);
            append_line("broadcasts", line);
        }
        return 1;
    }
    uint8_t stored[504];
    FILE *f = fopen(path, "rb");
    if (!f || fread(stored, 1, size, f) != size) default_metrics(stored, size);
    if (f) fclose(f);
    memcpy(pv, stored, size);
    return 1;
}

/* ------------------------------------------------------------------ dwmapi, uxtheme, shell32 */

HRESULT DwmSetWindowAttribute(uintptr_t hwnd, uint32_t attribute, const void *value, uint32_t size)
{
    char line[128];
    if (!window_exists(hwnd)) return E_HANDLE;
    if (!value || size != 4) return E_INVALIDARG;
    snprintf(line, sizeof line, "0x%lx dwm %u %d", (unsigned long)hwnd, attribute, *(const int32_t *)value);
    append_line("attributes", line);
    return 0;
}

HRESULT SetWindowThemeAttribute(uintptr_t hwnd, int type, const uint32_t *options, uint32_t size)
{
    char line[128];
    if (!window_exists(hwnd)) return E_HANDLE;
    if (type != 1 || !options || size != 8) return E_INVALIDARG;
    snprintf(line, sizeof line, "0x%lx nonclient %u %u", (unsigned long)hwnd, options[0], options[1]);
    append_line("attributes", line);
    return 0;
}

void SHChangeNotify(int32_t event, uint32_t flags, const void *item1, const void *item2)
{
    char line[96];
    (void)item1; (void)item2;
    snprintf(line, sizeof line, "SHChangeNotify 0x%08x flags %u", (uint32_t)event, flags);
    append_line("broadcasts", line);
}

/* ------------------------------------------------------------------ ole32: the shell link */

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
static const GUID CLSID_ShellLink = { 0x00021401, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IUnknown = { 0x00000000, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IShellLinkW = { 0x000214F9, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersist = { 0x0000010C, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IPersistFile = { 0x0000010B, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };

#define TEXT_MAX 1024
typedef struct {
    void **link_vtbl;      /* IShellLinkW (and IUnknown) */
    void **persist_vtbl;   /* IPersistFile */
    int refs;
    char path[4 * TEXT_MAX], dir[4 * TEXT_MAX], desc[4 * TEXT_MAX];
} ShellLink;

#define FROM_PERSIST(p) ((ShellLink *)((char *)(p) - sizeof(void *)))

static HRESULT link_query(ShellLink *self, const GUID *iid, void **out)
{
    if (!out) return E_INVALIDARG;
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IShellLinkW, sizeof(GUID))) *out = &self->link_vtbl;
    else if (!memcmp(iid, &IID_IPersistFile, sizeof(GUID)) || !memcmp(iid, &IID_IPersist, sizeof(GUID))) *out = &self->persist_vtbl;
    else { *out = NULL; return E_NOINTERFACE; }
    self->refs++;
    return 0;
}

static uint32_t link_release(ShellLink *self)
{
    int left = --self->refs;
    if (left == 0) free(self);
    return (uint32_t)left;
}

static HRESULT l_query(void *p, const GUID *iid, void **out) { return link_query(p, iid, out); }
static uint32_t l_addref(void *p) { return (uint32_t)++((ShellLink *)p)->refs; }
static uint32_t l_release(void *p) { return link_release(p); }
static HRESULT l_notimpl(void) { return E_NOTIMPL; }
static HRESULT l_setdesc(void *p, const uint16_t *s) { utf16_to_utf8(s, ((ShellLink *)p)->desc, 4 * TEXT_MAX); return 0; }
static HRESULT l_setdir(void *p, const uint16_t *s) { utf16_to_utf8(s, ((ShellLink *)p)->dir, 4 * TEXT_MAX); return 0; }
static HRESULT l_setpath(void *p, const uint16_t *s) { utf16_to_utf8(s, ((ShellLink *)p)->path, 4 * TEXT_MAX); return 0; }

static HRESULT f_query(void *p, const GUID *iid, void **out) { return link_query(FROM_PERSIST(p), iid, out); }
static uint32_t f_addref(void *p) { return (uint32_t)++FROM_PERSIST(p)->refs; }
static uint32_t f_release(void *p) { return link_release(FROM_PERSIST(p)); }
static HRESULT f_classid(void *p, GUID *out) { (void)p; if (!out) return E_INVALIDARG; *out = CLSID_ShellLink; return 0; }
static HRESULT f_isdirty(void *p) { (void)p; return 0; }
static HRESULT f_savecompleted(void *p, const uint16_t *s) { (void)p; (void)s; return 0; }

static HRESULT f_save(void *p, const uint16_t *file, int remember)
{
    ShellLink *self = FROM_PERSIST(p);
    char name[4 * TEXT_MAX];
    (void)remember;
    if (!file) return E_INVALIDARG;
    utf16_to_utf8(file, name, sizeof name);
    FILE *f = fopen(name, "w");
    if (!f) return (HRESULT)(0x80070000 | (errno == ENOENT ? 3 : 5));
    fprintf(f, "[Shell link]\nTarget=%s\nWorkingDirectory=%s\nDescription=%s\n", self->path, self->dir, self->desc);
    fclose(f);
    return 0;
}

/* IShellLinkW slots 3-20: GetPath .. SetPath; only the three setters the program calls work. */
static void *link_vtbl[21] = {
    l_query, l_addref, l_release,
    l_notimpl, l_notimpl, l_notimpl, l_notimpl, l_setdesc, l_notimpl, l_setdir, l_notimpl, l_notimpl,
    l_notimpl, l_notimpl, l_notimpl, l_notimpl, l_notimpl, l_notimpl, l_notimpl, l_notimpl, l_setpath };
/* IPersistFile: IUnknown, GetClassID, IsDirty, Load, Save, SaveCompleted, GetCurFile. */
static void *persist_vtbl[9] = { f_query, f_addref, f_release, f_classid, f_isdirty, l_notimpl, f_save, f_savecompleted, l_notimpl };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    (void)context;
    if (!out) return E_INVALIDARG;
    *out = NULL;
    if (!clsid || memcmp(clsid, &CLSID_ShellLink, sizeof(GUID))) return REGDB_E_CLASSNOTREG;
    if (outer) return CLASS_E_NOAGGREGATION;
    ShellLink *self = calloc(1, sizeof *self);
    if (!self) return E_OUTOFMEMORY;
    self->link_vtbl = link_vtbl;
    self->persist_vtbl = persist_vtbl;
    HRESULT hr = link_query(self, iid, out);
    if (hr) free(self);
    return hr;
}

#endif

/* ------------------------------------------------------------------ opening web addresses */
#ifdef SHELL_OPEN
#include <dlfcn.h>

static const char *web_address(const char *path)
{
    const char *s = path ? strstr(path, "http") : NULL;
    return s && (!strncmp(s, "http://", 7) || !strncmp(s, "https://", 8)) ? s : NULL;
}

int access(const char *path, int mode)
{
    static int (*next)(const char *, int);
    if (web_address(path)) return 0;
    if (!next) next = (int (*)(const char *, int))dlsym(RTLD_NEXT, "access");
    return next(path, mode);
}

int stat(const char *path, struct stat *st)
{
    static int (*next)(const char *, struct stat *);
    if (web_address(path)) { memset(st, 0, sizeof *st); st->st_mode = S_IFREG | 0755; return 0; }
    if (!next) next = (int (*)(const char *, struct stat *))dlsym(RTLD_NEXT, "stat");
    return next(path, st);
}

int execve(const char *path, char *const argv[], char *const envp[])
{
    static int (*next)(const char *, char *const[], char *const[]);
    const char *address = web_address(path);
    if (address) {
        char *const open[] = { "xdg-open", (char *)address, NULL };
        execvp("xdg-open", open);
        return -1;
    }
    if (!next) next = (int (*)(const char *, char *const[], char *const[]))dlsym(RTLD_NEXT, "execve");
    return next(path, argv, envp);
}
#endif

/* ------------------------------------------------------------------ explorer.exe */
#ifdef EXPLORER
static long running_shell(void)
{
    char path[4096];
    long pid = 0;
    state_path(path, sizeof path, "shell.pid");
    FILE *f = fopen(path, "r");
    if (f) { if (fscanf(f, "%ld", &pid) != 1) pid = 0; fclose(f); }
    return pid > 0 && shell_alive(pid) ? pid : 0;
}

static int count_window(uintptr_t hwnd, const char *folder, void *arg) { (void)hwnd; (void)folder; (void)arg; return 1; }

int main(int argc, char **argv)
{
    char path[4096], line[4200];
    mkdir(getenv("WINDOWS_STUB_STATE") ? getenv("WINDOWS_STUB_STATE") : ".", 0755);
    if (argc < 2) {
        if (running_shell()) { fprintf(stderr, "explorer.exe: the shell is already running\n"); return 1; }
        state_path(path, sizeof path, "shell.pid");
        FILE *f = fopen(path, "w");
        if (!f) { perror(path); return 1; }
        fprintf(f, "%ld\n", (long)getpid());
        fclose(f);
        for (;;) pause();
    }
    const char *folder = argv[argc - 1];
    long shell = running_shell();
    struct stat st;
    if (!shell) { fprintf(stderr, "explorer.exe: no shell is running\n"); return 1; }
    if (stat(folder, &st) != 0 || !S_ISDIR(st.st_mode)) { fprintf(stderr, "explorer.exe: %s is not a folder\n", folder); return 1; }
    /* Handles are never reused: the next one follows the number of windows ever opened. */
    int opened = each_window(count_window, NULL);
    snprintf(line, sizeof line, "%lx %ld %s", 0x10010UL + 0x10UL * (unsigned long)opened, shell, folder);
    append_line("windows", line);
    return 0;
}
#endif
