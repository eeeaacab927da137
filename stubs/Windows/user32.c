/* Stand-in for Windows' user32.dll and shcore.dll, a device that this machine lacks. It is built
   as libuser32.so and libshcore.so beside FrameDumper.exe, where Mono looks for them. Each call
   that FrameDumper makes prints what it received and does nothing else. */
#include <stdio.h>
#include <stdint.h>

static void done(void)
{
    /* Mono writes the program's own output unbuffered, so these lines keep their place in it. */
    fflush(stdout);
}

void *SetWindowPos(void *hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, int wFlags)
{
    printf("user32 SetWindowPos hWnd=%p insertAfter=%d x=%d y=%d cx=%d cy=%d flags=0x%x\n",
           hWnd, hWndInsertAfter, x, y, cx, cy, wFlags);
    done();
    return hWnd;
}

int SetForegroundWindow(void *hWnd)
{
    printf("user32 SetForegroundWindow hWnd=%p\n", hWnd);
    done();
    return 1;
}

void mouse_event(uint32_t dwFlags, uint32_t dx, uint32_t dy, uint32_t cButtons, uint32_t dwExtraInfo)
{
    printf("user32 mouse_event flags=0x%x dx=%u dy=%u buttons=%u extra=%u\n",
           dwFlags, dx, dy, cButtons, dwExtraInfo);
    done();
}

void keybd_event(uint8_t bVk, uint8_t bScan, int dwFlags, int dwExtraInfo)
{
    printf("user32 keybd_event vk=0x%x scan=0x%x flags=0x%x extra=%d\n", bVk, bScan, dwFlags, dwExtraInfo);
    done();
}

int SetProcessDpiAwareness(int value)
{
    printf("shcore SetProcessDpiAwareness value=%d\n", value);
    done();
    return 0;
}
