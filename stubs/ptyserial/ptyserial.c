/*
 * Stand-in: an LD_PRELOAD library that lets Mono's System.IO.Ports.SerialPort open a pseudo
 * terminal (the simulated cradle's socat PTY, stubs/CradleSimulator). A PTY has no modem lines,
 * so the kernel refuses the modem-line ioctls that SerialPort.Open issues for DTR/RTS
 * ("Inappropriate ioctl for device"). This library passes every ioctl through; only when a
 * modem-line request (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC) fails on a PTY does it keep the
 * line bits itself and report success.
 * Build: gcc -shared -fPIC -O2 -o libptyserial.so ptyserial.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>

#define MAX_FDS 4096

static int (*real_ioctl)(int, unsigned long, ...);
/* the modem lines set on each PTY fd; CTS, DSR and CD read as on */
static int lines[MAX_FDS];

static int is_pty(int fd)
{
	struct stat st;
	if (fstat(fd, &st) != 0 || !S_ISCHR(st.st_mode))
		return 0;
	/* Unix98 PTY slaves (/dev/pts/N) have majors 136-143 */
	return major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
	va_list ap;
	void *arg;
	int ret, *bits;

	va_start(ap, request);
	arg = va_arg(ap, void *);
	va_end(ap);

	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

	ret = real_ioctl(fd, request, arg);
	if (ret == 0 || fd < 0 || fd >= MAX_FDS || !is_pty(fd))
		return ret;
	if (request != TIOCMGET && request != TIOCMSET && request != TIOCMBIS && request != TIOCMBIC)
		return ret;

	bits = (int *)arg;
	switch (request) {
	case TIOCMGET:
		*bits = lines[fd] | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
		break;
	case TIOCMSET:
		lines[fd] = *bits;
		break;
	case TIOCMBIS:
		lines[fd] |= *bits;
		break;
	case TIOCMBIC:
		lines[fd] &= ~*bits;
		break;
	}
	errno = 0;
	return 0;
}
