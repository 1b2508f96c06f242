/* tiocm.c - a plain stand-in for the serial device's modem lines (RTS, DTR, ...)
 * that a pseudo-terminal lacks, for LD_PRELOAD under Mono.
 *
 * Mono's SerialPort sets RTS/DTR with ioctl TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC,
 * which fail on a pty with ENOTTY, so SerialPort.Open throws.  When that happens
 * on a terminal, the bits are kept here per fd instead and 0 is returned.
 * Every other call goes to the real ioctl unchanged.
 *
 * Build: gcc -shared -fPIC -O2 -o stubs/tiocm/libtiocm.so stubs/tiocm/tiocm.c -ldl
 * Use:   LD_PRELOAD=/path/to/libtiocm.so mono PacketConsolePro.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <unistd.h>

#define MAXFD 1024
static int bits[MAXFD];                 /* kept modem bits, one per fd */

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int ret, err;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    ret = real_ioctl(fd, request, arg);
    if (ret == 0)
        return ret;
    if (request != TIOCMGET && request != TIOCMSET &&
        request != TIOCMBIS && request != TIOCMBIC)
        return ret;
    err = errno;
    if ((err != ENOTTY && err != EINVAL) || fd < 0 || fd >= MAXFD ||
        arg == NULL || !isatty(fd)) {
        errno = err;
        return ret;
    }

    switch (request) {
    case TIOCMGET: *(int *)arg = bits[fd];   break;
    case TIOCMSET: bits[fd] = *(int *)arg;   break;
    case TIOCMBIS: bits[fd] |= *(int *)arg;  break;
    case TIOCMBIC: bits[fd] &= ~*(int *)arg; break;
    }
    return 0;
}
