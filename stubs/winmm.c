/* Stand-in for the Windows audio library (winmm.dll): the waveOut calls that WindowsPcmVoice makes.
 * It plays nothing. Each voice's format, the bytes written to it, whether it loops, its peak sample
 * and whether it was closed are written to <folder>/winmm-<pid>-<voice>.txt, where the folder is the
 * WINMM_RECORD_DIR environment variable or the one set through winmm_stub_record_folder.
 * Built by stubs/Stubs.csproj with gcc as a shared library named winmm.dll. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#pragma pack(push, 1)
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct wavehdr_tag {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr_tag *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    int id;
    WAVEFORMATEX format;
    long bytes;
    int loops, peak, closed;
} Voice;

#define WHDR_PREPARED 0x2
#define WHDR_BEGINLOOP 0x4
#define WHDR_ENDLOOP 0x8
static char folder[4096];
static int voices;

void winmm_stub_record_folder(const char *path)
{
    snprintf(folder, sizeof folder, "%s", path ? path : "");
}

static void record(Voice *voice)
{
    const char *dir = folder[0] ? folder : getenv("WINMM_RECORD_DIR");
    if (!dir || !dir[0]) return;
    char path[4200];
    snprintf(path, sizeof path, "%s/winmm-%d-%d.txt", dir, (int)getpid(), voice->id);
    FILE *file = fopen(path, "w");
    if (!file) return;
    fprintf(file, "voice=%d format=%u channels=%u rate=%u bits=%u bytes=%ld loop=%d peak=%d closed=%d\n",
            voice->id, voice->format.wFormatTag, voice->format.nChannels, voice->format.nSamplesPerSec,
            voice->format.wBitsPerSample, voice->bytes, voice->loops, voice->peak, voice->closed);
    fclose(file);
}

uint32_t waveOutOpen(Voice **device, uint32_t deviceId, const WAVEFORMATEX *format, uintptr_t callback,
                     uintptr_t instance, uint32_t flags)
{
    (void)deviceId; (void)callback; (void)instance; (void)flags;
    Voice *voice = calloc(1, sizeof *voice);
    voice->id = ++voices;
    voice->format = *format;
    *device = voice;
    record(voice);
    return 0;
}

uint32_t waveOutPrepareHeader(Voice *device, WAVEHDR *header, uint32_t size)
{
    (void)device; (void)size;
    header->dwFlags |= WHDR_PREPARED;
    return 0;
}

uint32_t waveOutWrite(Voice *device, WAVEHDR *header, uint32_t size)
{
    (void)size;
    device->bytes += header->dwBufferLength;
    if ((header->dwFlags & (WHDR_BEGINLOOP | WHDR_ENDLOOP)) == (WHDR_BEGINLOOP | WHDR_ENDLOOP)) device->loops = 1;
    if (device->format.wBitsPerSample == 16)
        for (uint32_t i = 0; i + 1 < header->dwBufferLength; i += 2) {
            int sample = (int16_t)((uint8_t)header->lpData[i] | ((uint8_t)header->lpData[i + 1] << 8));
            if (abs(sample) > device->peak) device->peak = abs(sample);
        }
    record(device);
    return 0;
}

uint32_t waveOutReset(Voice *device) { (void)device; return 0; }

uint32_t waveOutUnprepareHeader(Voice *device, WAVEHDR *header, uint32_t size)
{
    (void)device; (void)size;
    header->dwFlags &= ~WHDR_PREPARED;
    return 0;
}

uint32_t waveOutClose(Voice *device)
{
    device->closed = 1;
    record(device);
    free(device);
    return 0;
}
