/* Stand-in for the two Windows console calls that RendaNia and mbackupschworker20 make first
 * thing (kernel32 GetConsoleWindow, user32 ShowWindow). Mono has neither; this library is mapped
 * in their App.config. There is no console window to hide here: no window, nothing shown. */
#include <stddef.h>

void *GetConsoleWindow(void)
{
    return NULL;
}

int ShowWindow(void *hWnd, int nCmdShow)
{
    return 0;
}
