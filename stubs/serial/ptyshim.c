/*
 * Stand-in helper for the tests, not part of the library: an LD_PRELOAD shim that lets Mono's
 * SerialPort open a pseudo-terminal. A pty has no modem lines, so the TIOCMGET, TIOCMSET,
 * TIOCMBIS and TIOCMBIC ioctls that SerialPort issues for DTR and RTS fail with ENOTTY there;
 * this shim answers them with success (all lines off) and passes every other call on.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL) &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
