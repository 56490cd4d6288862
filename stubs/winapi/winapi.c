/* Stand-in for the Windows API (user32.dll, kernel32.dll, dwmapi.dll) that IonoWatch imports.
 * Only for runs under Mono on Linux: IonoWatch.exe.config beside the exe maps the three DLLs here.
 * There are no foreign windows on this machine: enumerations find none, text getters return
 * empty, setters succeed, RegisterWindowMessage hands out numbers from 0xC000 up, one per name. */
#include <stdint.h>
#include <string.h>
#include <stdlib.h>

typedef int BOOL;
typedef void *HANDLE;
typedef uint16_t WCHAR;

/* user32 */
BOOL SetProcessDPIAware(void) { return 1; }
BOOL SetWindowPos(HANDLE h, HANDLE after, int x, int y, int cx, int cy, unsigned f) { return 1; }
BOOL PostMessage(HANDLE h, int m, HANDLE w, HANDLE l) { return 1; }

static WCHAR *names[256];
static int nnames;
int RegisterWindowMessage(const WCHAR *s)
{
    size_t n = 0, i;
    if (!s) return 0;
    while (s[n]) n++;
    for (i = 0; i < (size_t)nnames; i++)
    {
        size_t k = 0;
        while (names[i][k] && names[i][k] == s[k]) k++;
        if (!names[i][k] && !s[k]) return 0xC000 + (int)i;
    }
    if (nnames >= 256) return 0;
    names[nnames] = malloc((n + 1) * sizeof(WCHAR));
    memcpy(names[nnames], s, (n + 1) * sizeof(WCHAR));
    return 0xC000 + nnames++;
}

typedef BOOL (*EnumProc)(HANDLE h, HANDLE l);
BOOL EnumWindows(EnumProc p, HANDLE l) { return 1; }
BOOL EnumChildWindows(HANDLE parent, EnumProc p, HANDLE l) { return 1; }
unsigned GetWindowThreadProcessId(HANDLE h, unsigned *pid) { if (pid) *pid = 0; return 0; }
int GetWindowText(HANDLE h, WCHAR *s, int n) { if (s && n > 0) s[0] = 0; return 0; }
int GetClassName(HANDLE h, WCHAR *s, int n) { if (s && n > 0) s[0] = 0; return 0; }
HANDLE SendMessageTimeout(HANDLE h, int m, HANDLE w, WCHAR *l, int f, int to, HANDLE *r) { if (r) *r = 0; return 0; }
HANDLE SendMessage(HANDLE h, int m, HANDLE w, void *l) { return 0; }
BOOL IsWindow(HANDLE h) { return 0; }
BOOL IsWindowVisible(HANDLE h) { return 0; }
BOOL IsIconic(HANDLE h) { return 0; }
int GetDlgCtrlID(HANDLE h) { return 0; }
typedef struct { int l, t, r, b; } RECT;
BOOL GetWindowRect(HANDLE h, RECT *r) { if (r) memset(r, 0, sizeof *r); return 0; }

/* dwmapi: no desktop composition here */
int DwmGetWindowAttribute(HANDLE h, int a, void *v, int size) { if (v && size > 0) memset(v, 0, (size_t)size); return (int)0x80070057; }

/* kernel32 */
BOOL SetProcessWorkingSetSize(HANDLE p, HANDLE mn, HANDLE mx) { return 1; }
BOOL SetThreadPriority(HANDLE t, int prio) { return 1; }
HANDLE GetCurrentThread(void) { return (HANDLE)(intptr_t)-2; }
BOOL SetProcessInformation(HANDLE p, int cls, void *info, int size) { return 1; }
