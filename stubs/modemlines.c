/* STAND-IN for a serial port's modem lines, loaded with LD_PRELOAD. A pseudo-terminal has no DTR or
 * RTS, so System.IO.Ports fails to open one with DtrEnable ("Inappropriate ioctl for device").
 * Where the real ioctl fails with ENOTTY for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC, this one
 * succeeds and keeps the line bits in memory. Build: cc -shared -fPIC -o modemlines.so modemlines.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    va_start(args, request);
    int *arg = va_arg(args, int *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY) {
        switch (request) {
        case TIOCMGET: *arg = lines; return 0;
        case TIOCMSET: lines = *arg; return 0;
        case TIOCMBIS: lines |= *arg; return 0;
        case TIOCMBIC: lines &= ~*arg; return 0;
        }
    }
    return result;
}
