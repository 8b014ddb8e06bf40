/* Stand-in for a serial adapter's modem lines: loaded with LD_PRELOAD, it lets Mono's SerialPort open a
 * pseudo-terminal. On a pty slave, the modem-line and serial-info ioctls (TIOCMGET/TIOCMSET/TIOCMBIS/
 * TIOCMBIC, TIOCGSERIAL/TIOCSSERIAL), which a pty refuses ("Inappropriate ioctl for device"), succeed;
 * TIOCMGET reports DTR, RTS, CTS, DSR and CD up. Every other call goes to the real ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <linux/serial.h>

static int is_pty(int fd)
{
    struct stat st;
    /* Unix98 pty slaves (/dev/pts/N) have majors 136..143. */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    switch (request) {
    case TIOCMGET: case TIOCMSET: case TIOCMBIS: case TIOCMBIC: case TIOCGSERIAL: case TIOCSSERIAL:
        if (!is_pty(fd))
            break;
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        if (request == TIOCGSERIAL && arg)
            memset(arg, 0, sizeof(struct serial_struct));
        return 0;
    }
    return real_ioctl(fd, request, arg);
}
