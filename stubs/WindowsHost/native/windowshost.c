/* Stand-in for the Windows host: replaces kernel32.dll (GetConsoleWindow) and user32.dll
   (ShowWindow, GetLastInputInfo) for the agent on platforms other than Windows. WindowsHost.csproj
   builds it with gcc and copies it next to the agent as kernel32.dll.so, user32.dll.so and
   User32.dll.so. The user's last input comes from the X server that DISPLAY names, through the
   screen saver extension; with no X server no input ever arrives. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

typedef struct {
    uint32_t cbSize;
    uint32_t dwTime;
} LASTINPUTINFO;

/* The layout libXss fills in (XScreenSaverInfo). */
typedef struct {
    unsigned long window;
    int state;
    int kind;
    unsigned long til_or_since;
    unsigned long idle;
    unsigned long eventMask;
} ScreenSaverInfo;

static int console;
static uint32_t loaded_tick;

/* The clock that Environment.TickCount reads on Linux, in milliseconds, truncated to 32 bits. */
static uint32_t tick(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &now);
    return (uint32_t)((uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000);
}

__attribute__((constructor)) static void on_load(void)
{
    loaded_tick = tick();
}

/* The X server's idle time in milliseconds, or -1 where no X server can be reached. The display is
   opened once and kept open, since a new X connection counts as input. */
static long x_idle(void)
{
    static int tried;
    static void *display;
    static unsigned long root;
    static int (*query_info)(void *, unsigned long, ScreenSaverInfo *);
    ScreenSaverInfo info;

    if (!tried) {
        tried = 1;
        void *x11 = dlopen("libX11.so.6", RTLD_LAZY);
        void *xss = dlopen("libXss.so.1", RTLD_LAZY);
        if (x11 && xss && getenv("DISPLAY")) {
            void *(*open_display)(const char *) = (void *(*)(const char *))dlsym(x11, "XOpenDisplay");
            unsigned long (*root_window)(void *) = (unsigned long (*)(void *))dlsym(x11, "XDefaultRootWindow");
            query_info = (int (*)(void *, unsigned long, ScreenSaverInfo *))dlsym(xss, "XScreenSaverQueryInfo");
            display = open_display && root_window && query_info ? open_display(NULL) : NULL;
            if (display) root = root_window(display);
        }
    }
    if (!display || !query_info(display, root, &info)) return -1;
    return (long)info.idle;
}

void *GetConsoleWindow(void)
{
    return &console;
}

int ShowWindow(void *window, int command)
{
    if (!window) return 0;
    fprintf(stderr, "console window %s\n", command == 0 ? "hidden" : "shown");
    return 1;
}

int GetLastInputInfo(LASTINPUTINFO *info)
{
    long idle = x_idle();
    info->dwTime = idle < 0 ? loaded_tick : tick() - (uint32_t)idle;
    return 1;
}
