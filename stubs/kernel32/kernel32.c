/*
 * Stand-in for the Windows Kernel32.dll entry points the program calls, for Mono on Linux
 * (built as libkernel32.so; the .dll.config / App.config dllmaps send "Kernel32.dll" here).
 *  QueryPerformanceCounter/Frequency: the monotonic clock, in nanoseconds.
 *  Beep: no PC speaker here: rings the terminal bell and blocks for the tone's duration.
 */
#include <stdint.h>
#include <stdio.h>
#include <time.h>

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

int Beep(int32_t frequency, int32_t duration)
{
    if (frequency < 37 || frequency > 32767) return 0;
    fputc('\a', stderr);
    fflush(stderr);
    struct timespec ts = { duration / 1000, (long)(duration % 1000) * 1000000L };
    nanosleep(&ts, NULL);
    return 1;
}
