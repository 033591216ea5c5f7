/*
 * Stand-in for the Windows winmm.dll wave-out entry points that NAudio's WaveOutEvent calls, for
 * Mono on Linux, where there is no sound device (built as libwinmm.so; NAudio.dll.config's dllmap
 * sends "winmm.dll" here). Nothing is heard: each buffer written is taken as played at once (its
 * header marked done, out of the queue), so NAudio's playback thread reads on, reaches the end of
 * the stream and stops. The volume is kept per device handle.
 */
#include <stdint.h>
#include <stdlib.h>

#define MMSYSERR_NOERROR 0
#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10

typedef struct {
    void *data;
    uint32_t bufferLength, bytesRecorded;
    void *user;
    uint32_t flags, loops;
    void *next, *reserved;
} WaveHeader;

typedef struct {
    uint32_t volume;
} WaveOut;

int waveOutOpen(WaveOut **handle, void *device, void *format, void *callback, void *instance, int32_t flags)
{
    *handle = malloc(sizeof(WaveOut));
    (*handle)->volume = 0xFFFFFFFF;
    return MMSYSERR_NOERROR;
}

int waveOutPrepareHeader(WaveOut *handle, WaveHeader *header, int32_t size)
{
    header->flags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutUnprepareHeader(WaveOut *handle, WaveHeader *header, int32_t size)
{
    header->flags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveOutWrite(WaveOut *handle, WaveHeader *header, int32_t size)
{
    header->flags = (header->flags | WHDR_DONE) & ~WHDR_INQUEUE;
    return MMSYSERR_NOERROR;
}

int waveOutPause(WaveOut *handle) { return MMSYSERR_NOERROR; }

int waveOutRestart(WaveOut *handle) { return MMSYSERR_NOERROR; }

int waveOutReset(WaveOut *handle) { return MMSYSERR_NOERROR; }

int waveOutClose(WaveOut *handle)
{
    free(handle);
    return MMSYSERR_NOERROR;
}

int waveOutSetVolume(WaveOut *handle, uint32_t volume)
{
    handle->volume = volume;
    return MMSYSERR_NOERROR;
}

int waveOutGetVolume(WaveOut *handle, uint32_t *volume)
{
    *volume = handle->volume;
    return MMSYSERR_NOERROR;
}
