/*
 * Stand-in for the modem lines of a real serial port. A pseudo-terminal has no DTR, RTS or CTS,
 * so the ioctls that SerialPort.Open uses for them fail there (ENOTTY or EINVAL). Loaded with
 * LD_PRELOAD into the process that opens the line, this makes them succeed, with no line set.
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
	void *argument;
	int result;

	va_start(args, request);
	argument = va_arg(args, void *);
	va_end(args);
	if (!real_ioctl)
		real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
	result = real_ioctl(fd, request, argument);
	if (result == -1 && (errno == ENOTTY || errno == EINVAL)
		&& (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
	{
		if (request == TIOCMGET)
			*(int *)argument = 0;
		return 0;
	}
	return result;
}
