/* Stand-in for the Windows library user32.dll, for running under Mono on Linux.
 * There is no console window here, so FindWindow finds none; ShowWindow is there for its caller. */
#include <stddef.h>

void *FindWindow(const char *lpClassName, const char *lpWindowName)
{
    return NULL;
}

int ShowWindow(void *hWnd, unsigned int nCmdShow)
{
    return 0;
}
