/* Stand-in for Windows' User32.dll and the desktop main window that starts UploadEx.
 * Only the two functions Program.cs declares. The one open window is the one whose
 * title is in the environment variable USER32_WINDOW; a message sent to it is printed
 * on standard output as "SendMessage <hWnd> <msg> <wParam> <lParam>".
 * Build: cc -shared -fPIC -o <folder of UploadEx.exe>/libUser32.so stubs/User32.c */
#include <inttypes.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

int FindWindow(const char *className, const char *windowName)
{
    const char *open = getenv("USER32_WINDOW");
    (void)className;
    return open != NULL && windowName != NULL && strcmp(open, windowName) == 0 ? 1 : 0;
}

intptr_t SendMessage(int hWnd, int msg, intptr_t wParam, intptr_t lParam)
{
    printf("SendMessage %d %d %" PRIdPTR " %" PRIdPTR "\n", hWnd, msg, wParam, lParam);
    fflush(stdout);
    return 0;
}
