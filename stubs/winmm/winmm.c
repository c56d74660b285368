/* Stands in for the Windows winmm sound device (there is no sound device here):
   waveOutWrite saves each buffer as NNNN.wav in $WINMM_OUT (nothing when unset). */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))

#pragma pack(push, 2)
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX; /* 18 bytes */
#pragma pack(pop)

typedef struct {
    void *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR; /* 48 bytes on 64-bit */

#define WHDR_DONE 0x1u

typedef struct { WAVEFORMATEX fmt; } Dev;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned counter; /* last number tried; names that exist are skipped */

static void put16(unsigned char *p, uint32_t v) { p[0] = v; p[1] = v >> 8; }
static void put32(unsigned char *p, uint32_t v) { put16(p, v); put16(p + 2, v >> 16); }

static void save(const Dev *d, const WAVEHDR *h)
{
    const char *dir = getenv("WINMM_OUT");
    if (!dir || !*dir) return;
    char path[4096];
    int fd = -1;
    pthread_mutex_lock(&lock);
    while (counter < 99999999u) {
        snprintf(path, sizeof path, "%s/%04u.wav", dir, ++counter);
        fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0644);
        if (fd >= 0 || errno != EEXIST) break;
    }
    pthread_mutex_unlock(&lock);
    if (fd < 0) return;
    uint32_t ch = d->fmt.nChannels ? d->fmt.nChannels : 1, rate = d->fmt.nSamplesPerSec;
    uint32_t n = h->lpData ? h->dwBufferLength : 0;
    unsigned char w[44];
    memcpy(w, "RIFF", 4); put32(w + 4, 36 + n); memcpy(w + 8, "WAVEfmt ", 8);
    put32(w + 16, 16); put16(w + 20, 1); put16(w + 22, ch); put32(w + 24, rate);
    put32(w + 28, rate * ch * 2); put16(w + 32, ch * 2); put16(w + 34, 16);
    memcpy(w + 36, "data", 4); put32(w + 40, n);
    FILE *f = fdopen(fd, "wb");
    if (!f) { close(fd); return; }
    fwrite(w, 1, 44, f);
    if (n) fwrite(h->lpData, 1, n, f);
    if (n & 1) fputc(0, f);
    fclose(f);
}

EXPORT int waveOutOpen(void **hwo, uint32_t dev, const WAVEFORMATEX *fmt,
                       void *cb, void *inst, uint32_t flags)
{
    (void)dev; (void)cb; (void)inst; (void)flags;
    if (!hwo || !fmt) return 11; /* MMSYSERR_INVALPARAM */
    Dev *d = malloc(sizeof *d);
    if (!d) return 7; /* MMSYSERR_NOMEM */
    d->fmt = *fmt;
    *hwo = d;
    return 0;
}

EXPORT int waveOutPrepareHeader(void *hwo, WAVEHDR *hdr, uint32_t size)
{ (void)hwo; (void)hdr; (void)size; return 0; }

EXPORT int waveOutUnprepareHeader(void *hwo, WAVEHDR *hdr, uint32_t size)
{ (void)hwo; (void)hdr; (void)size; return 0; }

EXPORT int waveOutWrite(void *hwo, WAVEHDR *hdr, uint32_t size)
{
    (void)size;
    if (!hwo || !hdr) return 11;
    save((Dev *)hwo, hdr);
    hdr->dwFlags |= WHDR_DONE;
    return 0;
}

EXPORT int waveOutReset(void *hwo) { (void)hwo; return 0; }

EXPORT int waveOutClose(void *hwo) { free(hwo); return 0; }
