/* Stand-in for user32.dll and kernel32.dll (the host OS's window and console calls) on Linux
 * under Mono, mapped by <dllmap> in each assembly's .config. No windows or consoles exist here,
 * so lookups find none and window calls do nothing. */
#include <stdint.h>

typedef void *HWND;

HWND FindWindow(const char *lpClassName, const char *lpWindowName) { return 0; }
HWND FindWindowA(const char *lpClassName, const char *lpWindowName) { return 0; }
HWND FindWindowW(const void *lpClassName, const void *lpWindowName) { return 0; }
intptr_t SendMessage(HWND hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam) { return 0; }
intptr_t SendMessageA(HWND hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam) { return 0; }
intptr_t SendMessageW(HWND hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam) { return 0; }
int ShowWindow(HWND hWnd, int nCmdShow) { return 0; }
void SwitchToThisWindow(HWND hWnd, int fAltTab) { }
HWND GetConsoleWindow(void) { return 0; }
int SetConsoleTitle(const char *title) { return 1; }
int SetConsoleTitleA(const char *title) { return 1; }
int SetConsoleTitleW(const void *title) { return 1; }
