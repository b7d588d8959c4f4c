/* Stand-in for the modem-control lines of a serial port, loaded with LD_PRELOAD: a
 * pseudo-terminal refuses TIOCMGET and TIOCMSET (ENOTTY), which Mono's SerialPort.Open uses to
 * set DTR and RTS. For a pty this answers them, keeping the lines in memory, so the real
 * SerialPort opens the BMS stand-in. Every other call goes to the real ioctl. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

static int modemLines = TIOCM_DTR | TIOCM_RTS;

static int isPty(int fd) {
    struct stat st;
    /* Linux numbers the slave sides of Unix98 pseudo-terminals with majors 136 to 143. */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) && major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...) {
    static int (*realIoctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!realIoctl) realIoctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    if ((request == TIOCMGET || request == TIOCMSET) && isPty(fd)) {
        if (request == TIOCMGET) *(int *)arg = modemLines;
        else modemLines = *(int *)arg;
        return 0;
    }
    return realIoctl(fd, request, arg);
}
