/*
 * ptyioctl.c: a small LD_PRELOAD library for the serial-line tests.
 *
 * Mono's SerialPort sets the DTR and RTS lines by ioctl when it opens a port. A pty (such as
 * the pair that socat makes) refuses the modem-line requests with ENOTTY, so the open fails.
 * This wrapper passes every ioctl on to the real one and, only when TIOCMBIS, TIOCMBIC,
 * TIOCMSET or TIOCMGET fails with ENOTTY or EINVAL, reports success instead (TIOCMGET then
 * reads back DTR and RTS set).
 *
 * Build: gcc -shared -fPIC -o /tmp/libptyioctl.so stubs/ptyioctl.c -ldl
 * Use:   LD_PRELOAD=/tmp/libptyioctl.so mono program.exe
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

typedef int (*ioctl_fn)(int, unsigned long, void *);

int ioctl(int fd, unsigned long request, ...)
{
	static ioctl_fn real_ioctl;
	va_list ap;
	void *arg;
	int ret;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);

	if (!real_ioctl)
		real_ioctl = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");
	ret = real_ioctl(fd, request, arg);
	if (ret == -1 && (errno == ENOTTY || errno == EINVAL) &&
	    (request == TIOCMBIS || request == TIOCMBIC || request == TIOCMSET || request == TIOCMGET)) {
		if (request == TIOCMGET && arg)
			*(int *)arg = TIOCM_DTR | TIOCM_RTS;
		errno = 0;
		return 0;
	}
	return ret;
}
