/* Stand-in for the FTDI D2XX driver (FTD2XX.dll / libftd2xx), which cannot be had here.
 * Only the FT_* functions ZennoRix calls (001 CommFTDI, 004 FtdiDevice) are exported. The one
 * device it lists is a pseudo-terminal: ZENNORIX_FTDI_PTY names the pty (the stand-in drive holds
 * the other end), ZENNORIX_FTDI_SERIAL its serial text; its id is VID 0x0403, PID 0x8960, the
 * product id CommFTDI.GetPorts keeps. Bytes written go to the pty, bytes read come from it.
 * Mono finds it for [DllImport("FTD2XX.dll")] as a file named FTD2XX.dll next to the assembly. */
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/time.h>
#include <termios.h>
#include <unistd.h>

typedef uint32_t DWORD;
typedef void *FT_HANDLE;
enum { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR };
#define FT_OPEN_BY_SERIAL_NUMBER 1
#define FT_PURGE_RX 1
#define FT_PURGE_TX 2
#define DEVICE_ID 0x04038960u

static int dev_fd = -1;                 /* the pty while the device is open */
static DWORD read_timeout, write_timeout; /* ms, 0 = wait for ever (the driver's default) */
#define HANDLE ((FT_HANDLE)(uintptr_t)1)

static const char *serial(void) { const char *s = getenv("ZENNORIX_FTDI_SERIAL"); return s ? s : ""; }
static const char *pty(void) { return getenv("ZENNORIX_FTDI_PTY"); }
static int valid(FT_HANDLE h) { return h == HANDLE && dev_fd >= 0; }

static long long now_ms(void)
{
    struct timeval tv;
    gettimeofday(&tv, NULL);
    return tv.tv_sec * 1000LL + tv.tv_usec / 1000;
}

int FT_CreateDeviceInfoList(DWORD *num)
{
    *num = pty() && *pty() ? 1 : 0;
    return FT_OK;
}

int FT_GetDeviceInfoDetail(DWORD index, DWORD *flags, DWORD *type, DWORD *id, DWORD *loc,
                           char *serial_buf, char *description, FT_HANDLE *handle)
{
    DWORD n;
    FT_CreateDeviceInfoList(&n);
    if (index >= n) return FT_DEVICE_NOT_FOUND;
    *flags = dev_fd >= 0 ? 1 : 0;       /* bit 0: opened */
    *type = 5;                          /* FT_DEVICE_232R */
    *id = DEVICE_ID;
    *loc = 0x11;
    strncpy(serial_buf, serial(), 15); serial_buf[15] = 0;
    strcpy(description, "ZennoRix stand-in");
    *handle = dev_fd >= 0 ? HANDLE : NULL;
    return FT_OK;
}

int FT_OpenEx(void *arg, DWORD flags, FT_HANDLE *handle)
{
    struct termios t;
    DWORD n;
    FT_CreateDeviceInfoList(&n);
    if (!n || !(flags & FT_OPEN_BY_SERIAL_NUMBER) || strcmp((const char *)arg, serial()) != 0)
        return FT_DEVICE_NOT_FOUND;
    if (dev_fd >= 0) return FT_DEVICE_NOT_OPENED; /* one open at a time, as the driver does */
    dev_fd = open(pty(), O_RDWR | O_NOCTTY);
    if (dev_fd < 0) return FT_DEVICE_NOT_OPENED;
    if (tcgetattr(dev_fd, &t) == 0) { cfmakeraw(&t); tcsetattr(dev_fd, TCSANOW, &t); }
    read_timeout = write_timeout = 0;
    *handle = HANDLE;
    return FT_OK;
}

int FT_Close(FT_HANDLE h)
{
    if (!valid(h)) return FT_INVALID_HANDLE;
    close(dev_fd);
    dev_fd = -1;
    return FT_OK;
}

int FT_SetTimeouts(FT_HANDLE h, DWORD rd, DWORD wr)
{
    if (!valid(h)) return FT_INVALID_HANDLE;
    read_timeout = rd; write_timeout = wr;
    return FT_OK;
}

int FT_SetLatencyTimer(FT_HANDLE h, unsigned char ms) { return valid(h) ? FT_OK : FT_INVALID_HANDLE; }
int FT_SetUSBParameters(FT_HANDLE h, DWORD in, DWORD out) { return valid(h) ? FT_OK : FT_INVALID_HANDLE; }

int FT_Purge(FT_HANDLE h, DWORD mask)
{
    if (!valid(h)) return FT_INVALID_HANDLE;
    if (mask & FT_PURGE_RX) tcflush(dev_fd, TCIFLUSH);
    if (mask & FT_PURGE_TX) tcflush(dev_fd, TCOFLUSH);
    return FT_OK;
}

int FT_GetStatus(FT_HANDLE h, DWORD *rx, DWORD *tx, DWORD *event)
{
    int n = 0;
    if (!valid(h)) return FT_INVALID_HANDLE;
    if (ioctl(dev_fd, FIONREAD, &n) < 0) return FT_IO_ERROR;
    *rx = n; *tx = 0; *event = 0;
    return FT_OK;
}

/* Waits until all requested bytes came or the read timeout passed; a timeout is FT_OK with fewer bytes. */
int FT_Read(FT_HANDLE h, void *buf, DWORD size, DWORD *got)
{
    long long end = now_ms() + read_timeout;
    *got = 0;
    if (!valid(h)) return FT_INVALID_HANDLE;
    while (*got < size) {
        struct pollfd p = { dev_fd, POLLIN, 0 };
        int wait = read_timeout ? (int)(end - now_ms()) : -1;
        if (read_timeout && wait <= 0) break;
        int r = poll(&p, 1, wait);
        if (r < 0 && errno == EINTR) continue;
        if (r < 0 || (p.revents & (POLLERR | POLLNVAL))) return FT_IO_ERROR;
        if (r == 0) break;
        if (p.revents & POLLHUP && !(p.revents & POLLIN)) { usleep(1000); continue; } /* drive not attached yet */
        ssize_t n = read(dev_fd, (char *)buf + *got, size - *got);
        if (n < 0 && (errno == EINTR || errno == EAGAIN || errno == EIO)) { usleep(1000); continue; }
        if (n < 0) return FT_IO_ERROR;
        *got += n;
    }
    return FT_OK;
}

int FT_Write(FT_HANDLE h, void *buf, DWORD size, DWORD *written)
{
    *written = 0;
    if (!valid(h)) return FT_INVALID_HANDLE;
    while (*written < size) {
        ssize_t n = write(dev_fd, (char *)buf + *written, size - *written);
        if (n < 0 && errno == EINTR) continue;
        if (n < 0) return FT_IO_ERROR;
        *written += n;
    }
    return FT_OK;
}
