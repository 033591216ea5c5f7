/*
 * Stand-in for the few Windows Kernel32.dll entry points the program imports, for Mono on Linux
 * (built as libkernel32.so; the .dll.config / App.config dllmaps send "Kernel32.dll" here).
 *  QueryPerformanceCounter/Frequency: the monotonic clock, in nanoseconds.
 *  GetStdHandle: the standard file descriptor for STD_INPUT/OUTPUT/ERROR_HANDLE (-10/-11/-12).
 *  AllocConsole: a console cannot be made here, so it fails (0) as Windows does when one exists.
 *  Beep: no PC speaker here: rings the terminal bell and blocks for the tone's duration.
 */
#include <stdint.h>
#include <stdio.h>
#include <time.h>
#include <fcntl.h>

int QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000LL;
    return 1;
}

int QueryPerformanceCounter(int64_t *count)
{
    struct timespec ts;
    if (clock_gettime(CLOCK_MONOTONIC, &ts) != 0) return 0;
    *count = (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    return 1;
}

intptr_t GetStdHandle(int32_t nStdHandle)
{
    int fd = -10 - nStdHandle;              /* -10 -> 0, -11 -> 1, -12 -> 2 */
    if (fd < 0 || fd > 2 || fcntl(fd, F_GETFD) == -1) return -1;   /* INVALID_HANDLE_VALUE */
    return fd;
}

int32_t AllocConsole(void)
{
    return 0;
}

int Beep(int32_t frequency, int32_t duration)
{
    if (frequency < 37 || frequency > 32767) return 0;
    fputc('\a', stderr);
    fflush(stderr);
    struct timespec ts = { duration / 1000, (long)(duration % 1000) * 1000000L };
    nanosleep(&ts, NULL);
    return 1;
}
