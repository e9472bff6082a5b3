/*
 * Stand-in for the NDI and OMT video runtimes (libndi / libomt), which can't be had here.
 * It exports the entry points the media code binds, with the same struct layouts, and works
 * within one process: senders register named sources, NDI finders list the NDI sources, and
 * NDI receivers bound to a source name get that source's latest video frame and the audio
 * sent to it. If the environment variable TELRELIA_VIDEO_STANDIN_FRAMES names a folder, each
 * source's latest video frame is also written there, about once a second, as a binary PPM
 * named <ndi|omt>-<name>.ppm.
 */
#define _POSIX_C_SOURCE 200809L
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define EXPORT __attribute__((visibility("default")))
#define FOURCC_BGRA 0x41524742u
#define FOURCC_BGRX 0x58524742u
#define OMT_FRAME_VIDEO 2
#define FRAME_PROGRESSIVE 1
#define AUDIO_QUEUE_MAX 32
#define FRAME_FILE_INTERVAL_MS 1000

/* Native records, laid out as the C# callers marshal them (sequential, natural alignment). */
typedef struct { const char *p_ndi_name, *p_url_address; } ndi_source_t;
typedef struct {
    const char *p_ndi_name, *p_groups;
    uint8_t clock_video, clock_audio;
} ndi_send_create_t;
typedef struct { uint8_t show_local_sources; const char *p_groups, *p_extra_ips; } ndi_find_create_t;

typedef struct {
    ndi_source_t source_to_connect_to;
    int color_format, bandwidth;
    uint8_t allow_video_fields;
    const char *p_ndi_recv_name;
} ndi_recv_create_t;

typedef struct {
    int xres, yres; uint32_t fourcc; int frame_rate_n, frame_rate_d;
    float picture_aspect_ratio; int frame_format_type; int64_t timecode;
    uint8_t *p_data; int line_stride_in_bytes; const char *p_metadata; int64_t timestamp;
} ndi_video_frame_t;

typedef struct {
    int sample_rate, no_channels, no_samples; int64_t timecode;
    float *p_data; int channel_stride_in_bytes; const char *p_metadata; int64_t timestamp;
} ndi_audio_frame_t;

typedef struct {
    int sample_rate, no_channels, no_samples; int64_t timecode;
    int reference_level; int16_t *p_data;
} ndi_audio_16s_t;

typedef struct {
    int type; int64_t timestamp;
    int codec, width, height, stride, flags, frame_rate_n, frame_rate_d; float aspect_ratio;
    int color_space, sample_rate, channels, samples_per_channel;
    void *data; int data_length; void *compressed_data; int compressed_length;
    void *frame_metadata; int frame_metadata_length;
} omt_media_frame_t;

typedef struct source {
    struct source *next;
    int omt;                 /* 1 for an OMT source, 0 for an NDI one */
    char *name;
    char url[32];
    char *frame_path;        /* PPM file for this source, NULL when frame files are off */
    ndi_video_frame_t video; /* latest frame; p_data is owned, NULL before the first frame */
    uint64_t seq;            /* sequence number of the latest frame */
    int64_t next_write_ms;   /* earliest monotonic time for the next frame file */
} source_t;

typedef struct recv {
    struct recv *next;
    char *name;              /* source name this receiver reads */
    uint64_t seq;            /* sequence number of the last frame handed out */
    ndi_audio_frame_t audio[AUDIO_QUEUE_MAX]; /* ring of queued audio frames */
    int first, queued;
} recv_t;

typedef struct {
    uint64_t gen;            /* source-set generation this finder last saw */
    ndi_source_t *list;      /* last listing: records followed by their strings */
} finder_t;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t g_cond;
static source_t *g_sources;
static recv_t *g_recvs;
static uint64_t g_gen;       /* bumped whenever the set of NDI sources changes */
static uint64_t g_seq;       /* frame sequence numbers, increasing across all sources */
static unsigned long g_ids;  /* source ids and temporary file suffixes */

/* Sets up the shared condition variable on the monotonic clock when the library loads. */
__attribute__((constructor)) static void standin_init(void) {
    pthread_condattr_t attr;
    pthread_condattr_init(&attr);
    pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
    pthread_cond_init(&g_cond, &attr);
    pthread_condattr_destroy(&attr);
}

/* Returns the absolute monotonic time timeout_ms from now. */
static struct timespec deadline(uint32_t timeout_ms) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    int64_t ns = t.tv_nsec + (int64_t)timeout_ms * 1000000;
    t.tv_sec += ns / 1000000000;
    t.tv_nsec = ns % 1000000000;
    return t;
}

/* Returns the monotonic clock in milliseconds. */
static int64_t mono_ms(void) {
    struct timespec t = deadline(0);
    return (int64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

/* Returns the wall clock in 100 ns units since the Unix epoch. */
static int64_t now_100ns(void) {
    struct timespec t;
    clock_gettime(CLOCK_REALTIME, &t);
    return (int64_t)t.tv_sec * 10000000 + t.tv_nsec / 100;
}

/* Waits (lock held) for a state change; returns 0 once the deadline has passed. */
static int wait_until(const struct timespec *until) {
    return pthread_cond_timedwait(&g_cond, &g_lock, until) != ETIMEDOUT;
}

/* Copies a name; NULL for a NULL or empty one. */
static char *dup_name(const char *name) { return name && *name ? strdup(name) : NULL; }

/* Builds <dir>/<ndi|omt>-<name>.ppm, each name character outside [A-Za-z0-9._-] made '_'. */
static char *frame_path(const char *dir, int omt, const char *name) {
    size_t size = strlen(dir) + strlen(name) + 16;
    char *path = malloc(size);
    if (!path) return NULL;
    int at = snprintf(path, size, "%s/%s-", dir, omt ? "omt" : "ndi");
    for (const unsigned char *c = (const unsigned char *)name; *c; c++) {
        if ((*c & 0xC0) == 0x80) continue; /* UTF-8 continuation: its character is already '_' */
        int safe = (*c >= 'A' && *c <= 'Z') || (*c >= 'a' && *c <= 'z') || (*c >= '0' && *c <= '9')
                   || *c == '.' || *c == '_' || *c == '-';
        path[at++] = safe ? (char)*c : '_';
    }
    strcpy(path + at, ".ppm");
    return path;
}

/* Writes a BGRA/BGRX picture as a P6 PPM through a temporary file renamed over the target. */
static void write_ppm(const char *path, unsigned long id, const uint8_t *px, int w, int h, int stride) {
    char tmp[4096];
    uint8_t *row = malloc((size_t)w * 3);
    FILE *f = NULL;
    if (row && snprintf(tmp, sizeof tmp, "%s.%lu.tmp", path, id) < (int)sizeof tmp) f = fopen(tmp, "wb");
    if (f) {
        int ok = fprintf(f, "P6\n%d %d\n255\n", w, h) > 0;
        for (int y = 0; ok && y < h; y++) {
            const uint8_t *src = px + (size_t)y * stride;
            for (int x = 0; x < w; x++) {
                row[x * 3] = src[x * 4 + 2];
                row[x * 3 + 1] = src[x * 4 + 1];
                row[x * 3 + 2] = src[x * 4];
            }
            ok = fwrite(row, 3, (size_t)w, f) == (size_t)w;
        }
        if (fclose(f) != 0 || !ok || rename(tmp, path) != 0) unlink(tmp);
    }
    free(row);
}

/* Returns whether a handle is a registered source (lock held). */
static int source_live(const source_t *s) {
    for (const source_t *it = g_sources; it; it = it->next)
        if (it == s) return 1;
    return 0;
}

/* Returns the newest NDI source with exactly this name, or NULL (lock held). */
static source_t *source_named(const char *name) {
    for (source_t *s = g_sources; s; s = s->next)
        if (!s->omt && strcmp(s->name, name) == 0) return s;
    return NULL;
}

/* Registers a source of the given kind; NULL for a missing name. */
static source_t *source_add(const char *name, int omt) {
    source_t *s = calloc(1, sizeof *s);
    if (!s || !(s->name = dup_name(name))) {
        free(s);
        return NULL;
    }
    const char *dir = getenv("TELRELIA_VIDEO_STANDIN_FRAMES");
    if (dir && *dir) s->frame_path = frame_path(dir, omt, name);
    s->omt = omt;
    pthread_mutex_lock(&g_lock);
    snprintf(s->url, sizeof s->url, "inproc://%lu", ++g_ids);
    s->next = g_sources;
    g_sources = s;
    g_gen += !omt;
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    return s;
}

/* Unregisters and frees a source, then wakes waiters. */
static void source_remove(source_t *s) {
    pthread_mutex_lock(&g_lock);
    for (source_t **p = &g_sources; *p; p = &(*p)->next) {
        if (*p != s) continue;
        *p = s->next;
        g_gen += !s->omt;
        free(s->video.p_data);
        free(s->frame_path);
        free(s->name);
        free(s);
        break;
    }
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
}

/* Keeps a copy of a frame as the source's latest video, writing its frame file when due. */
static int source_video(source_t *s, const ndi_video_frame_t *f) {
    if (!s || !f || !f->p_data || f->xres <= 0 || f->yres <= 0) return -1;
    int stride = f->line_stride_in_bytes > 0 ? f->line_stride_in_bytes : f->xres * 4;
    size_t size = (size_t)stride * f->yres;
    uint8_t *copy = malloc(size);
    if (!copy) return -1;
    memcpy(copy, f->p_data, size);
    char *path = NULL;
    unsigned long id = 0;
    pthread_mutex_lock(&g_lock);
    if (!source_live(s)) {
        pthread_mutex_unlock(&g_lock);
        free(copy);
        return -1;
    }
    free(s->video.p_data);
    s->video = *f;
    s->video.p_data = copy;
    s->video.line_stride_in_bytes = stride;
    s->video.p_metadata = NULL;
    s->seq = ++g_seq;
    int64_t now = mono_ms();
    int bgra = f->fourcc == FOURCC_BGRA || f->fourcc == FOURCC_BGRX;
    if (s->frame_path && bgra && now >= s->next_write_ms) {
        s->next_write_ms = now + FRAME_FILE_INTERVAL_MS;
        path = strdup(s->frame_path);
        id = ++g_ids;
    }
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    if (path) write_ppm(path, id, f->p_data, f->xres, f->yres, stride);
    free(path);
    return 0;
}

/* Moves the oldest queued audio frame of a receiver into *out; returns 2 (lock held). */
static int take_audio(recv_t *r, ndi_audio_frame_t *out) {
    *out = r->audio[r->first];
    r->first = (r->first + 1) % AUDIO_QUEUE_MAX;
    r->queued--;
    return 2;
}

/* Frees the oldest queued audio frame of a receiver. */
static void drop_audio(recv_t *r) {
    ndi_audio_frame_t old;
    take_audio(r, &old);
    free(old.p_data);
}

/* Appends a copy of a planar audio frame to a receiver's queue, dropping the oldest when full. */
static void queue_audio(recv_t *r, const ndi_audio_frame_t *frame, size_t bytes) {
    float *data = malloc(bytes);
    if (!data) return;
    if (r->queued == AUDIO_QUEUE_MAX) drop_audio(r);
    ndi_audio_frame_t *slot = &r->audio[(r->first + r->queued++) % AUDIO_QUEUE_MAX];
    *slot = *frame;
    slot->p_data = memcpy(data, frame->p_data, bytes);
}

/* Hands a receiver a copy of the source's latest video frame; returns 1, or 0 without memory. */
static int take_video(recv_t *r, const source_t *s, ndi_video_frame_t *out) {
    size_t size = (size_t)s->video.line_stride_in_bytes * s->video.yres;
    uint8_t *copy = malloc(size);
    if (!copy) return 0;
    *out = s->video;
    out->p_data = memcpy(copy, s->video.p_data, size);
    out->timestamp = now_100ns();
    r->seq = s->seq;
    return 1;
}

/* OMT: registers a source with this name; NULL for a missing name. */
EXPORT void *omt_send_create(const char *name, int quality) {
    (void)quality;
    return source_add(name, 1);
}

/* OMT: keeps a BGRA video frame as the source's latest; 0 on success, -1 for a bad handle or frame. */
EXPORT int omt_send(void *send, const omt_media_frame_t *f) {
    if (!send || !f) return -1;
    if (f->type != OMT_FRAME_VIDEO || f->codec != (int)FOURCC_BGRA) return 0;
    int stride = f->stride > 0 ? f->stride : f->width * 4;
    if (f->width <= 0 || f->height <= 0 || f->data_length < (int64_t)stride * f->height) return -1;
    ndi_video_frame_t v = {
        .xres = f->width, .yres = f->height, .fourcc = FOURCC_BGRA,
        .frame_rate_n = f->frame_rate_n, .frame_rate_d = f->frame_rate_d,
        .picture_aspect_ratio = f->aspect_ratio, .frame_format_type = FRAME_PROGRESSIVE,
        .timecode = f->timestamp, .p_data = f->data, .line_stride_in_bytes = stride,
    };
    return source_video(send, &v);
}

/* OMT: unregisters and frees a source. */
EXPORT void omt_send_destroy(void *send) { source_remove(send); }

/* NDI: always succeeds. */
EXPORT int NDIlib_initialize(void) { return 1; }

/* NDI: registers a source with the settings' name; NULL for a missing name. */
EXPORT void *NDIlib_send_create(const ndi_send_create_t *settings) {
    return settings ? source_add(settings->p_ndi_name, 0) : NULL;
}

/* NDI: unregisters and frees a source, waking waiters. */
EXPORT void NDIlib_send_destroy(void *send) { source_remove(send); }

/* NDI: keeps a copy of a video frame as the source's latest and wakes receivers. */
EXPORT void NDIlib_send_send_video_v2(void *send, const ndi_video_frame_t *f) { source_video(send, f); }

/* NDI: converts 16-bit interleaved audio to planar float and queues it on connected receivers. */
EXPORT void NDIlib_util_send_send_audio_interleaved_16s(void *send, const ndi_audio_16s_t *a) {
    if (!send || !a || !a->p_data || a->no_channels <= 0 || a->no_samples <= 0) return;
    size_t bytes = (size_t)a->no_channels * a->no_samples * sizeof(float);
    float *planar = malloc(bytes);
    if (!planar) return;
    for (int c = 0; c < a->no_channels; c++)
        for (int i = 0; i < a->no_samples; i++)
            planar[c * a->no_samples + i] = a->p_data[i * a->no_channels + c] / 32768.0f;
    ndi_audio_frame_t frame = {
        .sample_rate = a->sample_rate, .no_channels = a->no_channels, .no_samples = a->no_samples,
        .timecode = a->timecode, .p_data = planar, .channel_stride_in_bytes = a->no_samples * 4,
        .timestamp = now_100ns(),
    };
    pthread_mutex_lock(&g_lock);
    if (source_live(send))
        for (recv_t *r = g_recvs; r; r = r->next)
            if (source_named(r->name) == send) queue_audio(r, &frame, bytes);
    pthread_cond_broadcast(&g_cond);
    pthread_mutex_unlock(&g_lock);
    free(planar);
}

/* NDI: creates a finder; a new finder sees any existing source as a change. */
EXPORT void *NDIlib_find_create_v2(const ndi_find_create_t *settings) {
    (void)settings;
    finder_t *f = calloc(1, sizeof *f);
    if (!f) return NULL;
    pthread_mutex_lock(&g_lock);
    f->gen = g_gen;
    for (source_t *s = g_sources; s; s = s->next)
        if (!s->omt) f->gen = 0;
    pthread_mutex_unlock(&g_lock);
    return f;
}

/* NDI: returns 1 once the set of NDI sources differs from what this finder last saw, 0 on timeout. */
EXPORT int NDIlib_find_wait_for_sources(void *finder, uint32_t timeout_ms) {
    finder_t *f = finder;
    if (!f) return 0;
    struct timespec until = deadline(timeout_ms);
    pthread_mutex_lock(&g_lock);
    while (f->gen == g_gen && wait_until(&until)) continue;
    int changed = f->gen != g_gen;
    f->gen = g_gen;
    pthread_mutex_unlock(&g_lock);
    return changed;
}

/* NDI: lists the NDI sources open in this process in a finder-owned array; NULL and 0 when none. */
EXPORT const ndi_source_t *NDIlib_find_get_current_sources(void *finder, uint32_t *count) {
    finder_t *f = finder;
    uint32_t n = 0;
    if (f) {
        pthread_mutex_lock(&g_lock);
        free(f->list);
        f->list = NULL;
        size_t size = 0;
        for (source_t *s = g_sources; s; s = s->next)
            if (!s->omt) size += sizeof(ndi_source_t) + strlen(s->name) + strlen(s->url) + 2, n++;
        if (n && !(f->list = malloc(size))) n = 0;
        ndi_source_t *out = f->list;
        char *text = n ? (char *)(f->list + n) : NULL;
        for (source_t *s = g_sources; n && s; s = s->next) {
            if (s->omt) continue;
            out->p_ndi_name = text;
            text = stpcpy(text, s->name) + 1;
            out++->p_url_address = text;
            text = stpcpy(text, s->url) + 1;
        }
        f->gen = g_gen;
        pthread_mutex_unlock(&g_lock);
    }
    if (count) *count = n;
    return n ? f->list : NULL;
}

/* NDI: frees a finder and its last listing. */
EXPORT void NDIlib_find_destroy(void *finder) {
    finder_t *f = finder;
    if (f) free(f->list);
    free(f);
}

/* NDI: creates a receiver bound to a source name, which need not exist yet; NULL for a missing name. */
EXPORT void *NDIlib_recv_create_v3(const ndi_recv_create_t *settings) {
    recv_t *r = settings ? calloc(1, sizeof *r) : NULL;
    if (!r || !(r->name = dup_name(settings->source_to_connect_to.p_ndi_name))) {
        free(r);
        return NULL;
    }
    pthread_mutex_lock(&g_lock);
    r->next = g_recvs;
    g_recvs = r;
    pthread_mutex_unlock(&g_lock);
    return r;
}

/* NDI: waits for a new video frame (1, first) or queued audio (2); 0 when nothing came in time. */
EXPORT int NDIlib_recv_capture_v2(void *recv, ndi_video_frame_t *video, ndi_audio_frame_t *audio,
                                  void *metadata, uint32_t timeout_ms) {
    recv_t *r = recv;
    int type = 0;
    (void)metadata;
    if (!r) return 0;
    struct timespec until = deadline(timeout_ms);
    pthread_mutex_lock(&g_lock);
    do {
        source_t *s = source_named(r->name);
        if (video && s && s->video.p_data && s->seq > r->seq) type = take_video(r, s, video);
        if (!type && audio && r->queued) type = take_audio(r, audio);
    } while (!type && wait_until(&until));
    pthread_mutex_unlock(&g_lock);
    return type;
}

/* NDI: frees the pixels of a captured video frame. */
EXPORT void NDIlib_recv_free_video_v2(void *r, const ndi_video_frame_t *v) { (void)r; if (v) free(v->p_data); }

/* NDI: frees the samples of a captured audio frame. */
EXPORT void NDIlib_recv_free_audio_v2(void *r, const ndi_audio_frame_t *a) { (void)r; if (a) free(a->p_data); }

/* NDI: unregisters a receiver and frees it with its queued audio. */
EXPORT void NDIlib_recv_destroy(void *recv) {
    recv_t *r = recv;
    if (!r) return;
    pthread_mutex_lock(&g_lock);
    for (recv_t **p = &g_recvs; *p; p = &(*p)->next)
        if (*p == r) { *p = r->next; break; }
    pthread_mutex_unlock(&g_lock);
    while (r->queued) drop_audio(r);
    free(r->name);
    free(r);
}

/* NDI PTZ: answers "not supported". */
EXPORT int NDIlib_recv_ptz_is_supported(void *r) { (void)r; return 0; }
/* NDI PTZ: answers "not supported". */
EXPORT int NDIlib_recv_ptz_pan_tilt(void *r, float p, float t) { (void)r, (void)p, (void)t; return 0; }
/* NDI PTZ: answers "not supported". */
EXPORT int NDIlib_recv_ptz_pan_tilt_speed(void *r, float p, float t) { (void)r, (void)p, (void)t; return 0; }
/* NDI PTZ: answers "not supported". */
EXPORT int NDIlib_recv_ptz_zoom(void *r, float z) { (void)r, (void)z; return 0; }
/* NDI PTZ: answers "not supported". */
EXPORT int NDIlib_recv_ptz_zoom_speed(void *r, float z) { (void)r, (void)z; return 0; }

typedef void (*entry_t)(void);

/* The NDI entry points, handed out by NDIlib_v5_load. */
static const entry_t g_entries[] = {
    (entry_t)NDIlib_initialize, (entry_t)NDIlib_send_create, (entry_t)NDIlib_send_destroy,
    (entry_t)NDIlib_send_send_video_v2, (entry_t)NDIlib_util_send_send_audio_interleaved_16s,
    (entry_t)NDIlib_find_create_v2, (entry_t)NDIlib_find_wait_for_sources,
    (entry_t)NDIlib_find_get_current_sources, (entry_t)NDIlib_find_destroy,
    (entry_t)NDIlib_recv_create_v3, (entry_t)NDIlib_recv_capture_v2, (entry_t)NDIlib_recv_free_video_v2,
    (entry_t)NDIlib_recv_free_audio_v2, (entry_t)NDIlib_recv_destroy,
};

/* NDI: returns the table of this library's NDI entry points (callers only check it is non-null). */
EXPORT const void *NDIlib_v5_load(void) { return g_entries; }
