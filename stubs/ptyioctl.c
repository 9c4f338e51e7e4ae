/* Stand-in for the modem lines (DTR/RTS/CTS/...) of a real serial port, for a pty.
 * Preloaded (LD_PRELOAD) into runs that open the socat pty as a SerialPort: a pty refuses
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which Mono's SerialPort.Open uses to set DTR/RTS.
 * Those four are answered from a per-descriptor word when the real call refuses them on a
 * terminal; every other call goes on to the real ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines[4096];

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg);
    int *v = arg;
    if (r == 0 || fd < 0 || fd >= 4096 || !isatty(fd) ||
        (req != TIOCMGET && req != TIOCMSET && req != TIOCMBIS && req != TIOCMBIC))
        return r;
    if (req == TIOCMGET) *v = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
    else if (req == TIOCMSET) lines[fd] = *v;
    else if (req == TIOCMBIS) lines[fd] |= *v;
    else lines[fd] &= ~*v;
    errno = 0;
    return 0;
}
