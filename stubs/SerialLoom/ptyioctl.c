/*
 * Part of the SerialLoom stand-in (see serialloom.exe). Mono's SerialPort.Open sets the modem
 * lines of the port it opens, and a PTY refuses those ioctls with ENOTTY ("Inappropriate ioctl for
 * device"). Loaded with LD_PRELOAD, this library lets TIOCMGET, TIOCMSET, TIOCMBIS and TIOCMBIC
 * succeed on a terminal that refuses them; TIOCMGET then reports DSR, CTS and carrier, as a
 * null-modem cable does. Every other call goes to the C library unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list arguments;
    va_start(arguments, request);
    void *argument = va_arg(arguments, void *);
    va_end(arguments);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, argument);
    if (result < 0 && errno == ENOTTY && isatty(fd)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET) *(int *)argument = TIOCM_DSR | TIOCM_CTS | TIOCM_CAR;
        return 0;
    }
    return result;
}
