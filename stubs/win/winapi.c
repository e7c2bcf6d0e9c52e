/* Stand-in for the few Windows API calls of the launcher (kernel32, user32, dwmapi) under Mono on
   Linux, with plain answers: no console to attach to, no window found, nothing to draw.
   Built as libkernel32.so (given in LD_PRELOAD, since Mono maps kernel32.dll to itself),
   libuser32.so and libdwmapi.so (found on LD_LIBRARY_PATH). */
#include <stdint.h>

int AttachConsole(int process) { return 0; }
void *FindWindow(const void *className, const void *windowName) { return 0; }
void *FindWindowW(const void *className, const void *windowName) { return 0; }
int ShowWindow(void *hwnd, int command) { return 0; }
int SetForegroundWindow(void *hwnd) { return 0; }
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(void *hwnd, int msg, intptr_t wParam, intptr_t lParam) { return 0; }
int DwmSetWindowAttribute(void *hwnd, int attribute, const void *value, int size) { return 0; }
