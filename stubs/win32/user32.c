/* Stand-in for Windows' user32.dll where the program runs under Mono: the cursor, clicks, the
 * wheel and the screen metrics go to the X display named by $DISPLAY (Xvfb here), through Xlib and
 * the XTest extension. Mono finds it as libuser32.so on LD_LIBRARY_PATH. */
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } MOUSEINPUT;
typedef struct { uint32_t type; MOUSEINPUT mi; } INPUT; /* 40 bytes on 64-bit, as Win32's */

enum { MOUSEEVENTF_MOVE = 0x1, MOUSEEVENTF_LEFTDOWN = 0x2, MOUSEEVENTF_LEFTUP = 0x4, MOUSEEVENTF_RIGHTDOWN = 0x8,
       MOUSEEVENTF_RIGHTUP = 0x10, MOUSEEVENTF_WHEEL = 0x800, MOUSEEVENTF_ABSOLUTE = 0x8000, INPUT_MOUSE = 0 };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;

static Display *open_display(void)
{
    if (!display) display = XOpenDisplay(NULL);
    return display;
}

int GetSystemMetrics(int index)
{
    int value = 0;
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    if (d) {
        switch (index) {
        case 0: case 78: value = DisplayWidth(d, DefaultScreen(d)); break;  /* CXSCREEN, CXVIRTUALSCREEN */
        case 1: case 79: value = DisplayHeight(d, DefaultScreen(d)); break; /* CYSCREEN, CYVIRTUALSCREEN */
        }
    }
    pthread_mutex_unlock(&lock);
    return value;
}

int SetCursorPos(int x, int y)
{
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    if (d) {
        XWarpPointer(d, None, DefaultRootWindow(d), 0, 0, 0, 0, x, y);
        XFlush(d);
    }
    pthread_mutex_unlock(&lock);
    return d != NULL;
}

int GetCursorPos(POINT *point)
{
    Window root, child;
    int rootX = 0, rootY = 0, winX, winY, found = 0;
    unsigned int mask;
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    if (d) found = XQueryPointer(d, DefaultRootWindow(d), &root, &child, &rootX, &rootY, &winX, &winY, &mask);
    pthread_mutex_unlock(&lock);
    point->x = rootX;
    point->y = rootY;
    return found;
}

static void button(Display *d, unsigned int number, int press)
{
    XTestFakeButtonEvent(d, number, press, CurrentTime);
}

/* The caller holds the lock and has the display open. */
static void mouse(Display *d, uint32_t flags, int32_t dx, int32_t dy, uint32_t data)
{
    if (flags & MOUSEEVENTF_MOVE) {
        if (flags & MOUSEEVENTF_ABSOLUTE)
            XTestFakeMotionEvent(d, DefaultScreen(d), (int)((int64_t)dx * DisplayWidth(d, DefaultScreen(d)) / 65536),
                                 (int)((int64_t)dy * DisplayHeight(d, DefaultScreen(d)) / 65536), CurrentTime);
        else
            XTestFakeRelativeMotionEvent(d, dx, dy, CurrentTime);
    }
    if (flags & MOUSEEVENTF_LEFTDOWN) button(d, 1, True);
    if (flags & MOUSEEVENTF_LEFTUP) button(d, 1, False);
    if (flags & MOUSEEVENTF_RIGHTDOWN) button(d, 3, True);
    if (flags & MOUSEEVENTF_RIGHTUP) button(d, 3, False);
    if (flags & MOUSEEVENTF_WHEEL) {
        int delta = (int32_t)data;
        for (int notch = 0; notch < abs(delta) / 120; notch++) {
            button(d, delta > 0 ? 4 : 5, True);
            button(d, delta > 0 ? 4 : 5, False);
        }
    }
    XFlush(d);
}

void mouse_event(uint32_t flags, uint32_t dx, uint32_t dy, uint32_t data, uintptr_t extraInfo)
{
    (void)extraInfo;
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    if (d) mouse(d, flags, (int32_t)dx, (int32_t)dy, data);
    pthread_mutex_unlock(&lock);
}

unsigned int SendInput(unsigned int count, INPUT *inputs, int size)
{
    unsigned int sent = 0;
    pthread_mutex_lock(&lock);
    Display *d = open_display();
    for (; d && sent < count; sent++) {
        INPUT *input = (INPUT *)((char *)inputs + (size_t)sent * size);
        if (input->type == INPUT_MOUSE) mouse(d, input->mi.dwFlags, input->mi.dx, input->mi.dy, input->mi.mouseData);
    }
    pthread_mutex_unlock(&lock);
    return sent;
}

int SetProcessDPIAware(void)
{
    return 1;
}
