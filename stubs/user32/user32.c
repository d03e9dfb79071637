/* Stand-in for Windows' user32.dll, which Mono lacks: the two calls Program.cs makes to hide its console.
   There is no console window here to find, so FindWindow gives NULL and ShowWindow does nothing. */
#include <stddef.h>

void *FindWindow(const char *lpClassName, const char *lpWindowName) { return NULL; }

int ShowWindow(void *hWnd, int nCmdShow) { return 0; }
