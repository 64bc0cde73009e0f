/*
 * Stand-in for the modem-control lines of a real serial port. Mono's SerialPort sets and reads
 * DTR/RTS with the ioctls TIOCMBIS, TIOCMBIC, TIOCMGET and TIOCMSET, which a pseudo-terminal
 * refuses with ENOTTY, so SerialPort.Open fails on the meter stand-in's pty. Loaded through
 * LD_PRELOAD, this ioctl lets those four requests succeed where the real call answers ENOTTY
 * (TIOCMGET then reports no lines set) and passes everything else through unchanged.
 * Built by start.sh: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...) = 0;
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int rc = real_ioctl(fd, request, arg);
    if (rc == -1 && errno == ENOTTY
        && (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMGET || request == TIOCMSET))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return rc;
}
