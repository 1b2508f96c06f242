/* winmm.c - a plain stand-in for the Windows sound device (winmm.dll waveIn/waveOut),
 * so the program runs under Mono on Linux without a sound card.  This is NOT the real
 * winmm: it has one capture device ("Stub capture") and one playback device
 * ("Stub playback"), takes 16-bit PCM only, and moves samples at real-time pace.
 *
 * Environment:
 *   WINMM_STUB_INPUT   capture source, read when waveInOpen is called:
 *                        /path/file.wav  16-bit PCM WAV whose rate and channel count match
 *                                        the opened format (else WAVERR_BADFORMAT); played
 *                                        from its start on each open, then silence
 *                        udp:PORT        raw 16-bit little-endian PCM in the opened format,
 *                                        received on 127.0.0.1:PORT; send at about real
 *                                        time: data after a pause is held 100 ms against
 *                                        jitter, and at most 10 s is kept
 *                        unset or empty  silence
 *   WINMM_STUB_OUTPUT  playback sink, read when waveOutOpen is called:
 *                        /path/file.wav  created at the first open in the process; later
 *                                        opens with the same format append; the header is
 *                                        complete after each waveOutClose
 *                        udp:HOST:PORT   raw 16-bit little-endian PCM, datagrams <= 1024 bytes
 *                        unset or empty  samples dropped (still at real-time pace)
 *
 * Build: gcc -shared -fPIC -O2 -o stubs/winmm/libwinmm.so stubs/winmm/winmm.c -lpthread
 * Mono maps [DllImport("winmm.dll")] to libwinmm.so beside the exe or on LD_LIBRARY_PATH.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <netinet/in.h>
#include <arpa/inet.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define MMSYSERR_NOERROR     0
#define MMSYSERR_ERROR       1
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_NOMEM       7
#define MMSYSERR_INVALFLAG   10
#define MMSYSERR_INVALPARAM  11
#define WAVERR_BADFORMAT     32
#define WAVERR_STILLPLAYING  33
#define WAVERR_UNPREPARED    34

#define WHDR_DONE     0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE  0x10

#define CALLBACK_TYPEMASK  0x70000
#define CALLBACK_NULL      0x00000
#define CALLBACK_FUNCTION  0x30000
#define WAVE_FORMAT_QUERY  0x0001
#define WAVE_MAPPER        0xFFFFFFFFu

#define WIM_OPEN  0x3BE
#define WIM_CLOSE 0x3BF
#define WIM_DATA  0x3C0
#define WOM_OPEN  0x3BB
#define WOM_CLOSE 0x3BC
#define WOM_DONE  0x3BD

/* Layouts as on 64-bit Windows and as the C# sequential structs marshal them. */
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef struct {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef void (*WAVEPROC)(uintptr_t h, uint32_t msg, uintptr_t inst, uintptr_t p1, uintptr_t p2);

#define NDEV  32          /* open devices at once */
#define QMAX  64          /* queued headers per device */
#define TICK_NS 10000000  /* worker wakes every 10 ms */
#define UDP_MAX 1024      /* largest datagram sent */

typedef struct { uint32_t msg; WAVEHDR *hdr; } note_t;

typedef struct {
    pthread_mutex_t mu;
    pthread_cond_t cv;
    int state;            /* 0 free, 1 open, 2 closing */
    uint32_t gen;         /* part of the handle, so a stale handle is refused */
    int input;
    int quit, detached, in_cb, running, playing;
    pthread_t thr;
    uintptr_t handle;
    uint32_t rate, block, bps; uint16_t channels;
    WAVEPROC cb; uintptr_t inst;
    WAVEHDR *q[QMAX]; int qn;
    note_t notes[2 * QMAX + 2]; int nn;   /* callbacks the worker still has to make */
    int64_t t0, moved;                    /* clock start, bytes moved since then */
    uint32_t outpos;                      /* bytes of q[0] already played */
    FILE *in_file; int64_t in_left;       /* WAV data bytes left, -1 = to end of file */
    int sock;                             /* udp in or out, -1 = none */
    struct sockaddr_storage dst; socklen_t dstlen;
    int out_file;                         /* playing into the shared WAV file */
    unsigned char *fifo; size_t fcap, fhead, flen;   /* udp input backlog */
    int primed; int64_t tfirst;           /* fifo playing out; when it last got data after empty */
} wdev;

static wdev devs[NDEV];
static pthread_mutex_t tab_mu = PTHREAD_MUTEX_INITIALIZER;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static __thread wdev *tl_worker;        /* the device whose worker this thread is */

/* The shared output WAV file. */
static pthread_mutex_t wav_mu = PTHREAD_MUTEX_INITIALIZER;
static FILE *wav_f;
static uint32_t wav_bytes, wav_rate, wav_ch;

static void init_devs(void)
{
    pthread_condattr_t ca;
    pthread_condattr_init(&ca);
    pthread_condattr_setclock(&ca, CLOCK_MONOTONIC);
    for (int i = 0; i < NDEV; i++) {
        pthread_mutex_init(&devs[i].mu, NULL);
        pthread_cond_init(&devs[i].cv, &ca);
    }
}

static int64_t now_ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (int64_t)ts.tv_sec * 1000000000 + ts.tv_nsec;
}

static void wait_ns(wdev *d, int64_t ns)
{
    int64_t t = now_ns() + ns;
    struct timespec ts = { t / 1000000000, t % 1000000000 };
    pthread_cond_timedwait(&d->cv, &d->mu, &ts);
}

/* Bytes due since the clock started, whole frames only. */
static int64_t due_bytes(wdev *d, int64_t now)
{
    int64_t b = (int64_t)((double)(now - d->t0) * d->bps / 1e9);
    return b - b % d->block;
}

/* Returns the device locked, or NULL if the handle is not an open device of this kind. */
static wdev *get(uintptr_t h, int input)
{
    pthread_once(&once, init_devs);
    unsigned idx = (unsigned)(h & 0xff) - 1;
    if (h == 0 || idx >= NDEV) return NULL;
    wdev *d = &devs[idx];
    pthread_mutex_lock(&d->mu);
    if (d->state != 1 || d->handle != h || d->input != input) {
        pthread_mutex_unlock(&d->mu);
        return NULL;
    }
    return d;
}

static void note(wdev *d, uint32_t msg, WAVEHDR *hdr)
{
    if (d->cb && d->nn < (int)(sizeof d->notes / sizeof d->notes[0])) {
        d->notes[d->nn].msg = msg;
        d->notes[d->nn].hdr = hdr;
        d->nn++;
        pthread_cond_broadcast(&d->cv);
    }
}

/* Hands q[0] back: done, out of the queue, callback noted. */
static void finish_head(wdev *d)
{
    WAVEHDR *h = d->q[0];
    memmove(d->q, d->q + 1, (size_t)(--d->qn) * sizeof d->q[0]);
    /* release: a caller polling WHDR_DONE without a lock then sees the data too */
    __atomic_store_n(&h->dwFlags, (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE, __ATOMIC_RELEASE);
    note(d, d->input ? WIM_DATA : WOM_DONE, h);
}

static void finish_all(wdev *d)
{
    while (d->qn > 0) finish_head(d);
    d->outpos = 0;
    d->playing = 0;
}

/* Waits (at most 2 s) until the worker has made every noted callback; not on the worker. */
static void wait_callbacks(wdev *d)
{
    int64_t end = now_ns() + 2000000000LL;
    while (tl_worker != d && (d->nn > 0 || d->in_cb) && now_ns() < end)
        wait_ns(d, TICK_NS);
}

/* ---- capture source ---- */

static void udp_drain(wdev *d)
{
    unsigned char buf[65536];
    ssize_t n;
    while ((n = recv(d->sock, buf, sizeof buf, MSG_DONTWAIT)) > 0) {
        if (!d->running) continue;              /* a stopped device hears nothing */
        for (ssize_t i = 0; i < n; i++) {
            if (d->flen == d->fcap) {           /* full: drop the oldest byte */
                d->fhead = (d->fhead + 1) % d->fcap;
                d->flen--;
            }
            if (d->flen == 0 && !d->primed) d->tfirst = now_ns();
            d->fifo[(d->fhead + d->flen) % d->fcap] = buf[i];
            d->flen++;
        }
    }
}

static void src_read(wdev *d, char *out, uint32_t n)
{
    uint32_t got = 0;
    if (d->in_file && d->in_left != 0) {
        uint32_t want = n;
        if (d->in_left > 0 && d->in_left < want) want = (uint32_t)d->in_left;
        got = (uint32_t)fread(out, 1, want, d->in_file);
        if (d->in_left > 0) d->in_left -= got;
        if (got < want) d->in_left = 0;         /* end of file */
    } else if (d->fifo) {
        /* Data that arrives after a gap waits 100 ms first, to ride out the sender's jitter. */
        if (!d->primed && d->flen > 0 && now_ns() - d->tfirst >= 100000000) d->primed = 1;
        while (d->primed && got < n && d->flen > 0) {
            out[got++] = (char)d->fifo[d->fhead];
            d->fhead = (d->fhead + 1) % d->fcap;
            d->flen--;
        }
        if (got < n) d->primed = 0;
    }
    memset(out + got, 0, n - got);              /* silence for the rest */
}

static uint32_t rd16(const unsigned char *p) { return p[0] | p[1] << 8; }
static uint32_t rd32(const unsigned char *p) { return rd16(p) | rd16(p + 2) << 16; }

static uint32_t open_wav_in(wdev *d, const char *path)
{
    unsigned char b[40];
    FILE *f = fopen(path, "rb");
    if (!f) {
        fprintf(stderr, "winmm stub: cannot open WINMM_STUB_INPUT %s: %s\n", path, strerror(errno));
        return MMSYSERR_ERROR;
    }
    int fmt_ok = 0, have_fmt = 0;
    if (fread(b, 1, 12, f) != 12 || memcmp(b, "RIFF", 4) || memcmp(b + 8, "WAVE", 4))
        goto bad;
    for (;;) {
        if (fread(b, 1, 8, f) != 8) goto bad;
        uint32_t size = rd32(b + 4);
        if (!memcmp(b, "fmt ", 4)) {
            uint32_t n = size < sizeof b ? size : sizeof b;
            if (n < 16 || fread(b, 1, n, f) != n) goto bad;
            uint32_t tag = rd16(b);
            if (tag == 0xFFFE && n >= 26) tag = rd16(b + 24);   /* WAVE_FORMAT_EXTENSIBLE */
            fmt_ok = tag == 1 && rd16(b + 2) == d->channels && rd32(b + 4) == d->rate &&
                     rd16(b + 14) == 16;
            have_fmt = 1;
            if (fseek(f, (long)(size - n + (size & 1)), SEEK_CUR)) goto bad;
        } else if (!memcmp(b, "data", 4)) {
            if (!have_fmt) goto bad;
            if (!fmt_ok) {
                fprintf(stderr, "winmm stub: %s is not 16-bit PCM, %u Hz, %u channel(s)\n",
                        path, d->rate, d->channels);
                fclose(f);
                return WAVERR_BADFORMAT;
            }
            d->in_file = f;
            d->in_left = (size == 0 || size == 0xFFFFFFFFu) ? -1 : (int64_t)size;
            return MMSYSERR_NOERROR;
        } else if (fseek(f, (long)size + (size & 1), SEEK_CUR)) {
            goto bad;
        }
    }
bad:
    fprintf(stderr, "winmm stub: %s is not a usable WAV file\n", path);
    fclose(f);
    return WAVERR_BADFORMAT;
}

static uint32_t open_udp_in(wdev *d, const char *port)
{
    struct sockaddr_in a;
    int one = 1;
    memset(&a, 0, sizeof a);
    a.sin_family = AF_INET;
    a.sin_port = htons((uint16_t)atoi(port));
    a.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    d->sock = socket(AF_INET, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    if (d->sock >= 0) setsockopt(d->sock, SOL_SOCKET, SO_REUSEADDR, &one, sizeof one);
    if (d->sock < 0 || atoi(port) <= 0 || bind(d->sock, (struct sockaddr *)&a, sizeof a)) {
        fprintf(stderr, "winmm stub: cannot listen on udp 127.0.0.1:%s: %s\n", port, strerror(errno));
        if (d->sock >= 0) close(d->sock);
        d->sock = -1;
        return MMSYSERR_ERROR;
    }
    d->fcap = (size_t)d->bps * 10;
    d->fifo = malloc(d->fcap);
    return d->fifo ? MMSYSERR_NOERROR : MMSYSERR_NOMEM;
}

/* ---- playback sink ---- */

static void wav_put_header(void)
{
    unsigned char h[44];
    uint32_t v[] = { 36 + wav_bytes, 16, 1 | wav_ch << 16, wav_rate, wav_rate * wav_ch * 2,
                     (wav_ch * 2) | 16 << 16, wav_bytes };
    memcpy(h, "RIFF", 4); memcpy(h + 8, "WAVEfmt ", 8); memcpy(h + 36, "data", 4);
    int at[] = { 4, 16, 20, 24, 28, 32, 40 };
    for (int i = 0; i < 7; i++)
        for (int k = 0; k < 4; k++) h[at[i] + k] = (unsigned char)(v[i] >> (8 * k));
    fseek(wav_f, 0, SEEK_SET);
    fwrite(h, 1, sizeof h, wav_f);
    fseek(wav_f, 0, SEEK_END);
    fflush(wav_f);
}

static uint32_t open_wav_out(wdev *d, const char *path)
{
    uint32_t r = MMSYSERR_NOERROR;
    pthread_mutex_lock(&wav_mu);
    if (!wav_f || wav_rate != d->rate || wav_ch != d->channels) {
        if (wav_f) fclose(wav_f);
        wav_f = fopen(path, "wb");
        wav_bytes = 0; wav_rate = d->rate; wav_ch = d->channels;
        if (wav_f) wav_put_header();
    }
    if (!wav_f) {
        fprintf(stderr, "winmm stub: cannot write WINMM_STUB_OUTPUT %s: %s\n", path, strerror(errno));
        r = MMSYSERR_ERROR;
    } else {
        d->out_file = 1;
    }
    pthread_mutex_unlock(&wav_mu);
    return r;
}

static uint32_t open_udp_out(wdev *d, const char *spec)
{
    struct addrinfo hints, *ai = NULL;
    char host[256];
    const char *colon = strrchr(spec, ':');
    size_t hl = colon ? (size_t)(colon - spec) : 0;
    if (hl >= sizeof host) hl = 0;
    memcpy(host, spec, hl);
    host[hl] = 0;
    if (host[0] == '[' && hl > 1 && host[hl - 1] == ']') { host[hl - 1] = 0; memmove(host, host + 1, hl - 1); }
    memset(&hints, 0, sizeof hints);
    hints.ai_socktype = SOCK_DGRAM;
    if (!hl || getaddrinfo(host, colon + 1, &hints, &ai) || !ai) {
        fprintf(stderr, "winmm stub: WINMM_STUB_OUTPUT wants udp:HOST:PORT, got udp:%s\n", spec);
        return MMSYSERR_ERROR;
    }
    d->sock = socket(ai->ai_family, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    memcpy(&d->dst, ai->ai_addr, ai->ai_addrlen);
    d->dstlen = ai->ai_addrlen;
    freeaddrinfo(ai);
    return d->sock >= 0 ? MMSYSERR_NOERROR : MMSYSERR_ERROR;
}

static void sink_write(wdev *d, const char *p, uint32_t n)
{
    if (d->out_file) {
        pthread_mutex_lock(&wav_mu);
        if (wav_f) wav_bytes += (uint32_t)fwrite(p, 1, n, wav_f);
        pthread_mutex_unlock(&wav_mu);
    } else if (d->sock >= 0) {
        uint32_t most = UDP_MAX - UDP_MAX % d->block;
        for (uint32_t off = 0; off < n; off += most) {
            uint32_t len = n - off < most ? n - off : most;
            sendto(d->sock, p + off, len, MSG_DONTWAIT, (struct sockaddr *)&d->dst, d->dstlen);
        }
    }
}

/* ---- worker: moves samples at real-time pace and makes the callbacks ---- */

static void step_input(wdev *d, int64_t now)
{
    if (d->sock >= 0) udp_drain(d);
    if (!d->running) return;
    if (d->qn == 0) {                       /* nothing to fill: the clock restarts later */
        d->t0 = now;
        d->moved = 0;
        return;
    }
    int64_t due = due_bytes(d, now) - d->moved;
    while (d->qn > 0) {
        WAVEHDR *h = d->q[0];
        uint32_t room = h->dwBufferLength - h->dwBytesRecorded;
        room -= room % d->block;
        if (room == 0) { finish_head(d); continue; }
        if (due <= 0) break;
        uint32_t n = due < room ? (uint32_t)due : room;
        src_read(d, h->lpData + h->dwBytesRecorded, n);
        h->dwBytesRecorded += n;
        d->moved += n;
        due -= n;
    }
}

static void step_output(wdev *d, int64_t now)
{
    if (d->qn == 0) { d->playing = 0; return; }
    if (!d->playing) {                      /* start the clock at the first buffer */
        d->playing = 1;
        d->t0 = now;
        d->moved = 0;
    }
    int64_t due = due_bytes(d, now) - d->moved;
    while (d->qn > 0) {
        WAVEHDR *h = d->q[0];
        uint32_t left = h->dwBufferLength - d->outpos;
        if (left == 0) { finish_head(d); d->outpos = 0; continue; }
        if (due <= 0) break;
        uint32_t n = due < left ? (uint32_t)due : left;
        sink_write(d, h->lpData + d->outpos, n);
        d->outpos += n;
        d->moved += n;
        due -= n;
    }
}

/* Makes the noted callbacks without holding the lock; called and returns locked. */
static void deliver(wdev *d)
{
    while (d->nn > 0) {
        note_t todo[sizeof d->notes / sizeof d->notes[0]];
        int n = d->nn;
        memcpy(todo, d->notes, (size_t)n * sizeof todo[0]);
        d->nn = 0;
        d->in_cb = 1;
        WAVEPROC cb = d->cb;
        uintptr_t h = d->handle, inst = d->inst;
        pthread_mutex_unlock(&d->mu);
        for (int i = 0; i < n; i++)
            cb(h, todo[i].msg, inst, (uintptr_t)todo[i].hdr, 0);
        pthread_mutex_lock(&d->mu);
        d->in_cb = 0;
        pthread_cond_broadcast(&d->cv);
    }
}

static void *worker(void *arg)
{
    wdev *d = arg;
    tl_worker = d;
    pthread_mutex_lock(&d->mu);
    for (;;) {
        deliver(d);
        if (d->quit) break;
        if (d->input) step_input(d, now_ns());
        else step_output(d, now_ns());
        if (d->nn == 0 && !d->quit) wait_ns(d, TICK_NS);
    }
    note(d, d->input ? WIM_CLOSE : WOM_CLOSE, NULL);
    deliver(d);
    if (d->in_file) fclose(d->in_file);
    if (d->sock >= 0) close(d->sock);
    free(d->fifo);
    if (d->out_file) {
        pthread_mutex_lock(&wav_mu);
        if (wav_f) wav_put_header();
        pthread_mutex_unlock(&wav_mu);
    }
    if (d->detached) d->state = 0;          /* closed from its own callback: nobody joins */
    pthread_mutex_unlock(&d->mu);
    return NULL;
}

/* ---- open / close ---- */

static uint32_t dev_open(int input, uintptr_t *ph, uint32_t id, const WAVEFORMATEX *f,
                         uintptr_t cb, uintptr_t inst, uint32_t flags)
{
    pthread_once(&once, init_devs);
    if (ph) *ph = 0;
    if (id != 0 && id != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
    if (!f) return MMSYSERR_INVALPARAM;
    if (f->wFormatTag != 1 || f->wBitsPerSample != 16 || f->nChannels < 1 || f->nChannels > 8 ||
        f->nBlockAlign != f->nChannels * 2 || f->nSamplesPerSec < 1000 || f->nSamplesPerSec > 384000)
        return WAVERR_BADFORMAT;
    if (flags & WAVE_FORMAT_QUERY) return MMSYSERR_NOERROR;
    uint32_t type = flags & CALLBACK_TYPEMASK;
    if (type != CALLBACK_NULL && type != CALLBACK_FUNCTION) return MMSYSERR_INVALFLAG;
    if (type == CALLBACK_FUNCTION && !cb) return MMSYSERR_INVALPARAM;
    if (!ph) return MMSYSERR_INVALPARAM;

    pthread_mutex_lock(&tab_mu);
    wdev *d = NULL;
    for (int i = 0; i < NDEV && !d; i++) {
        pthread_mutex_lock(&devs[i].mu);
        if (devs[i].state == 0) { d = &devs[i]; d->state = 2; }   /* reserved while opening */
        pthread_mutex_unlock(&devs[i].mu);
    }
    pthread_mutex_unlock(&tab_mu);
    if (!d) return MMSYSERR_NOMEM;

    pthread_mutex_lock(&d->mu);
    d->gen++;
    d->handle = (uintptr_t)d->gen << 8 | (uintptr_t)(d - devs + 1);
    d->input = input;
    d->quit = d->detached = d->in_cb = d->running = d->playing = 0;
    d->qn = d->nn = 0;
    d->outpos = 0;
    d->rate = f->nSamplesPerSec; d->channels = f->nChannels; d->block = f->nBlockAlign;
    d->bps = d->rate * d->block;
    d->cb = type == CALLBACK_FUNCTION ? (WAVEPROC)cb : NULL;
    d->inst = inst;
    d->in_file = NULL; d->in_left = 0;
    d->sock = -1; d->out_file = 0;
    d->fifo = NULL; d->fcap = d->fhead = d->flen = 0; d->primed = 0;

    const char *spec = getenv(input ? "WINMM_STUB_INPUT" : "WINMM_STUB_OUTPUT");
    uint32_t r = MMSYSERR_NOERROR;
    if (spec && *spec) {
        if (!strncmp(spec, "udp:", 4)) r = input ? open_udp_in(d, spec + 4) : open_udp_out(d, spec + 4);
        else r = input ? open_wav_in(d, spec) : open_wav_out(d, spec);
    }
    if (r == MMSYSERR_NOERROR) {
        note(d, input ? WIM_OPEN : WOM_OPEN, NULL);
        if (pthread_create(&d->thr, NULL, worker, d)) r = MMSYSERR_NOMEM;
    }
    if (r != MMSYSERR_NOERROR) {
        if (d->in_file) fclose(d->in_file);
        if (d->sock >= 0) close(d->sock);
        free(d->fifo);
        d->fifo = NULL;
        d->state = 0;
    } else {
        d->state = 1;
        *ph = d->handle;
    }
    pthread_mutex_unlock(&d->mu);
    return r;
}

static uint32_t dev_close(uintptr_t h, int input)
{
    wdev *d = get(h, input);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (d->qn > 0) { pthread_mutex_unlock(&d->mu); return WAVERR_STILLPLAYING; }
    d->state = 2;
    d->quit = 1;
    pthread_cond_broadcast(&d->cv);
    if (tl_worker == d) {                   /* closed from inside its own callback */
        d->detached = 1;
        pthread_detach(d->thr);
        pthread_mutex_unlock(&d->mu);
        return MMSYSERR_NOERROR;
    }
    pthread_mutex_unlock(&d->mu);
    pthread_join(d->thr, NULL);
    pthread_mutex_lock(&d->mu);
    d->state = 0;
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

/* ---- headers ---- */

static uint32_t hdr_prepare(uintptr_t h, int input, WAVEHDR *w, int size, int prepare)
{
    wdev *d = get(h, input);
    if (!d) return MMSYSERR_INVALHANDLE;
    uint32_t r = MMSYSERR_NOERROR;
    if (!w || size < (int)sizeof(WAVEHDR) || (prepare && !w->lpData)) r = MMSYSERR_INVALPARAM;
    else if (w->dwFlags & WHDR_INQUEUE) r = WAVERR_STILLPLAYING;
    else if (prepare) w->dwFlags |= WHDR_PREPARED;
    else w->dwFlags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&d->mu);
    return r;
}

static uint32_t hdr_queue(uintptr_t h, int input, WAVEHDR *w, int size)
{
    wdev *d = get(h, input);
    if (!d) return MMSYSERR_INVALHANDLE;
    uint32_t r = MMSYSERR_NOERROR;
    if (!w || size < (int)sizeof(WAVEHDR)) r = MMSYSERR_INVALPARAM;
    else if (!(w->dwFlags & WHDR_PREPARED)) r = WAVERR_UNPREPARED;
    else if (w->dwFlags & WHDR_INQUEUE) r = WAVERR_STILLPLAYING;
    else if (d->qn == QMAX) r = MMSYSERR_NOMEM;
    else {
        if (input) w->dwBytesRecorded = 0;
        w->dwFlags = (w->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
        d->q[d->qn++] = w;
        pthread_cond_broadcast(&d->cv);
    }
    pthread_mutex_unlock(&d->mu);
    return r;
}

/* ---- the exported winmm functions ---- */

#define EXPORT __attribute__((visibility("default")))

EXPORT uint32_t waveInGetNumDevs(void) { return 1; }
EXPORT uint32_t waveOutGetNumDevs(void) { return 1; }

/* Fills WAVEINCAPS / WAVEOUTCAPS.  The ANSI form (char szPname[32]) is 48 / 52 bytes; the
 * wide form (UTF-16 szPname[32]) is 80 / 84 bytes, and is written when size is that big. */
static uint32_t get_caps(uint32_t id, unsigned char *c, int size, const char *name, int out)
{
    if (id != 0 && id != WAVE_MAPPER) return MMSYSERR_BADDEVICEID;
    if (!c || size <= 0) return MMSYSERR_INVALPARAM;
    unsigned char full[84];
    int wide = size >= (out ? 84 : 80), namelen = wide ? 64 : 32, p = 8 + namelen;
    uint32_t formats = 0xCCCCC;             /* the 16-bit WAVE_FORMAT_* bits, 11 to 96 kHz */
    memset(full, 0, sizeof full);
    full[5] = 1;                           /* vDriverVersion 1.0 */
    for (int i = 0; name[i] && i < 31; i++) full[8 + (wide ? 2 * i : i)] = (unsigned char)name[i];
    memcpy(full + p, &formats, 4);
    full[p + 4] = 2;                       /* wChannels */
    int total = p + 8 + (out ? 4 : 0);     /* dwSupport stays 0 */
    memcpy(c, full, (size_t)(size < total ? size : total));
    return MMSYSERR_NOERROR;
}

EXPORT uint32_t waveInGetDevCaps(uint32_t id, void *caps, int size)
{ return get_caps(id, caps, size, "Stub capture", 0); }
EXPORT uint32_t waveOutGetDevCaps(uint32_t id, void *caps, int size)
{ return get_caps(id, caps, size, "Stub playback", 1); }

EXPORT uint32_t waveInOpen(uintptr_t *ph, uint32_t id, const WAVEFORMATEX *f,
                           uintptr_t cb, uintptr_t inst, uint32_t flags)
{ return dev_open(1, ph, id, f, cb, inst, flags); }
EXPORT uint32_t waveOutOpen(uintptr_t *ph, uint32_t id, const WAVEFORMATEX *f,
                            uintptr_t cb, uintptr_t inst, uint32_t flags)
{ return dev_open(0, ph, id, f, cb, inst, flags); }

EXPORT uint32_t waveInClose(uintptr_t h) { return dev_close(h, 1); }
EXPORT uint32_t waveOutClose(uintptr_t h) { return dev_close(h, 0); }

EXPORT uint32_t waveInPrepareHeader(uintptr_t h, WAVEHDR *w, int size) { return hdr_prepare(h, 1, w, size, 1); }
EXPORT uint32_t waveInUnprepareHeader(uintptr_t h, WAVEHDR *w, int size) { return hdr_prepare(h, 1, w, size, 0); }
EXPORT uint32_t waveOutPrepareHeader(uintptr_t h, WAVEHDR *w, int size) { return hdr_prepare(h, 0, w, size, 1); }
EXPORT uint32_t waveOutUnprepareHeader(uintptr_t h, WAVEHDR *w, int size) { return hdr_prepare(h, 0, w, size, 0); }

EXPORT uint32_t waveInAddBuffer(uintptr_t h, WAVEHDR *w, int size) { return hdr_queue(h, 1, w, size); }
EXPORT uint32_t waveOutWrite(uintptr_t h, WAVEHDR *w, int size) { return hdr_queue(h, 0, w, size); }

EXPORT uint32_t waveInStart(uintptr_t h)
{
    wdev *d = get(h, 1);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (!d->running) {
        d->running = 1;
        d->fhead = d->flen = 0;
        d->primed = 0;
        d->t0 = now_ns();
        d->moved = 0;
        pthread_cond_broadcast(&d->cv);
    }
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

/* Stop returns the buffer being filled if it holds data; Reset returns every buffer. */
static uint32_t in_stop(uintptr_t h, int all)
{
    wdev *d = get(h, 1);
    if (!d) return MMSYSERR_INVALHANDLE;
    if (d->running) step_input(d, now_ns());    /* take what is due up to now */
    d->running = 0;
    if (all) finish_all(d);
    else if (d->qn > 0 && d->q[0]->dwBytesRecorded > 0) finish_head(d);
    wait_callbacks(d);
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}

EXPORT uint32_t waveInStop(uintptr_t h) { return in_stop(h, 0); }
EXPORT uint32_t waveInReset(uintptr_t h) { return in_stop(h, 1); }

EXPORT uint32_t waveOutReset(uintptr_t h)
{
    wdev *d = get(h, 0);
    if (!d) return MMSYSERR_INVALHANDLE;
    finish_all(d);
    wait_callbacks(d);                      /* nothing to wait for without a callback */
    pthread_mutex_unlock(&d->mu);
    return MMSYSERR_NOERROR;
}
