/* Stand-in for the NDI runtime (built as libndi.so.6), which no registry serves. It implements
 * only the NDIlib_* calls that the engine and the stand-in PTZ camera make:
 * - a sender listens on a loopback TCP port and writes "<name>\n127.0.0.1:<port>\n" into a file
 *   of the registry folder ($NDI_STUB_REGISTRY, default <$TMPDIR or /tmp>/ndi-stub-registry);
 * - discovery lists that folder (files whose process is gone are skipped);
 * - a receiver connects to the sender, which streams every video, audio and connection-metadata
 *   frame to it unchanged; the receiver sends metadata (PTZ commands) back.
 * Wire format: a message is {uint32 type, uint32 length} then the payload. */
#define _GNU_SOURCE
#include "ndi_stub.h"

#include <arpa/inet.h>
#include <dirent.h>
#include <errno.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

enum { MSG_VIDEO = 1, MSG_AUDIO = 2, MSG_META = 3 };
enum { MAX_CLIENTS = 32, MAX_META = 64, MAX_PAYLOAD = 256 << 20 };

typedef struct { int32_t xres, yres; uint32_t fourcc; int32_t n, d; float aspect; int32_t format, stride; } video_hdr;
typedef struct { int32_t sample_rate, channels, samples; } audio_hdr;

/* ---- helpers ---- */

static int write_all(int fd, const void* buf, size_t len)
{
    const char* p = buf;
    while (len > 0) {
        ssize_t n = send(fd, p, len, MSG_NOSIGNAL);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) return -1;
        p += n; len -= (size_t)n;
    }
    return 0;
}

static int read_all(int fd, void* buf, size_t len)
{
    char* p = buf;
    while (len > 0) {
        ssize_t n = recv(fd, p, len, 0);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) return -1;
        p += n; len -= (size_t)n;
    }
    return 0;
}

/* Sends one message: header, fixed part, body. */
static int send_msg(int fd, uint32_t type, const void* head, size_t head_len, const void* body, size_t body_len)
{
    uint32_t h[2] = { type, (uint32_t)(head_len + body_len) };
    if (write_all(fd, h, sizeof h) != 0) return -1;
    if (head_len && write_all(fd, head, head_len) != 0) return -1;
    if (body_len && write_all(fd, body, body_len) != 0) return -1;
    return 0;
}

/* Reads one message; *payload is malloc'd (NUL-terminated for convenience). */
static int recv_msg(int fd, uint32_t* type, char** payload, uint32_t* len)
{
    uint32_t h[2];
    if (read_all(fd, h, sizeof h) != 0 || h[1] > MAX_PAYLOAD) return -1;
    char* buf = malloc((size_t)h[1] + 1);
    if (!buf) return -1;
    if (h[1] && read_all(fd, buf, h[1]) != 0) { free(buf); return -1; }
    buf[h[1]] = 0;
    *type = h[0]; *payload = buf; *len = h[1];
    return 0;
}

static double now_s(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (double)ts.tv_sec + ts.tv_nsec / 1e9;
}

static int64_t now_100ns(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    return (int64_t)ts.tv_sec * 10000000 + ts.tv_nsec / 100;
}

static void registry_dir(char* out, size_t n)
{
    const char* dir = getenv("NDI_STUB_REGISTRY");
    if (dir && *dir) { snprintf(out, n, "%s", dir); return; }
    const char* tmp = getenv("TMPDIR");
    snprintf(out, n, "%s/ndi-stub-registry", tmp && *tmp ? tmp : "/tmp");
}

/* The NDI name of a local source is "HOST (name)". */
static void full_name(const char* name, char* out, size_t n)
{
    char host[128] = "localhost";
    gethostname(host, sizeof host - 1);
    host[sizeof host - 1] = 0;
    for (char* c = host; *c; c++) if (*c >= 'a' && *c <= 'z') *c -= 32;
    snprintf(out, n, "%s (%s)", host, name);
}

static int tcp_connect(const char* url)
{
    char host[64]; int port;
    if (sscanf(url, "%63[^:]:%d", host, &port) != 2) return -1;
    struct sockaddr_in sa = { .sin_family = AF_INET, .sin_port = htons((uint16_t)port) };
    if (inet_pton(AF_INET, host, &sa.sin_addr) != 1) return -1;
    int fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
    if (fd < 0) return -1;
    if (connect(fd, (struct sockaddr*)&sa, sizeof sa) != 0) { close(fd); return -1; }
    int one = 1;
    setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
    return fd;
}

/* ---- library ---- */

bool NDIlib_initialize(void) { return true; }
void NDIlib_destroy(void) {}

/* ---- discovery ---- */

typedef struct {
    NDIlib_source_t* list;
    char** strings;
    uint32_t count;
    unsigned long seen_sig;
} finder;

typedef struct { char name[512]; char url[64]; } reg_entry;

/* Reads the registry folder; returns the number of live entries (up to max). */
static int scan_registry(reg_entry* out, int max)
{
    char dir[512];
    registry_dir(dir, sizeof dir);
    DIR* d = opendir(dir);
    if (!d) return 0;
    int n = 0;
    struct dirent* e;
    while ((e = readdir(d)) && n < max) {
        int pid;
        size_t len = strlen(e->d_name);
        if (len < 5 || strcmp(e->d_name + len - 4, ".src") != 0 || sscanf(e->d_name, "%d-", &pid) != 1) continue;
        if (kill(pid, 0) != 0 && errno == ESRCH) continue;
        char path[1024];
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        FILE* f = fopen(path, "r");
        if (!f) continue;
        if (fgets(out[n].name, sizeof out[n].name, f) && fgets(out[n].url, sizeof out[n].url, f)) {
            out[n].name[strcspn(out[n].name, "\n")] = 0;
            out[n].url[strcspn(out[n].url, "\n")] = 0;
            n++;
        }
        fclose(f);
    }
    closedir(d);
    return n;
}

static unsigned long entries_sig(const reg_entry* e, int n)
{
    unsigned long h = 5381 + (unsigned long)n;
    for (int i = 0; i < n; i++)
        for (const char* c = e[i].name; *c; c++) h = h * 33 + (unsigned char)*c;
    return h;
}

NDIlib_find_instance_t NDIlib_find_create_v2(const NDIlib_find_create_t* p_create_settings)
{
    (void)p_create_settings;
    return calloc(1, sizeof(finder));
}

static void finder_clear(finder* f)
{
    for (uint32_t i = 0; i < f->count * 2; i++) free(f->strings[i]);
    free(f->strings); free(f->list);
    f->strings = NULL; f->list = NULL; f->count = 0;
}

void NDIlib_find_destroy(NDIlib_find_instance_t p_instance)
{
    if (!p_instance) return;
    finder_clear(p_instance);
    free(p_instance);
}

bool NDIlib_find_wait_for_sources(NDIlib_find_instance_t p_instance, uint32_t timeout_in_ms)
{
    finder* f = p_instance;
    if (!f) return false;
    static reg_entry entries[256];
    static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
    double deadline = now_s() + timeout_in_ms / 1000.0;
    for (;;) {
        pthread_mutex_lock(&mu);
        int n = scan_registry(entries, 256);
        unsigned long sig = entries_sig(entries, n);
        pthread_mutex_unlock(&mu);
        if (sig != f->seen_sig) return true;
        if (now_s() >= deadline) return false;
        usleep(50 * 1000);
    }
}

const NDIlib_source_t* NDIlib_find_get_current_sources(NDIlib_find_instance_t p_instance, uint32_t* p_no_sources)
{
    finder* f = p_instance;
    if (p_no_sources) *p_no_sources = 0;
    if (!f) return NULL;
    reg_entry* entries = calloc(256, sizeof(reg_entry));
    int n = scan_registry(entries, 256);
    finder_clear(f);
    f->seen_sig = entries_sig(entries, n);
    f->list = calloc((size_t)n + 1, sizeof(NDIlib_source_t));
    f->strings = calloc((size_t)n * 2 + 1, sizeof(char*));
    for (int i = 0; i < n; i++) {
        f->strings[2 * i] = strdup(entries[i].name);
        f->strings[2 * i + 1] = strdup(entries[i].url);
        f->list[i].p_ndi_name = f->strings[2 * i];
        f->list[i].p_url_address = f->strings[2 * i + 1];
    }
    f->count = (uint32_t)n;
    free(entries);
    if (p_no_sources) *p_no_sources = f->count;
    return f->list;
}

/* ---- sender ---- */

typedef struct {
    int listen_fd;
    char reg_path[1024];
    pthread_t io;
    volatile int stop;
    pthread_mutex_t mu;
    pthread_cond_t cv;
    int clients[MAX_CLIENTS];
    int nclients;
    char* conn_meta[MAX_META];
    int nconn_meta;
    char* inbox[MAX_META];
    int inbox_head, inbox_count;
} sender;

/* Caller holds s->mu. A client that cannot take a frame is shut down; the io thread closes it. */
static void broadcast(sender* s, uint32_t type, const void* head, size_t head_len, const void* body, size_t body_len)
{
    for (int i = 0; i < s->nclients; i++)
        if (send_msg(s->clients[i], type, head, head_len, body, body_len) != 0)
            shutdown(s->clients[i], SHUT_RDWR);
}

static void remove_client(sender* s, int fd)
{
    pthread_mutex_lock(&s->mu);
    for (int i = 0; i < s->nclients; i++)
        if (s->clients[i] == fd) { s->clients[i] = s->clients[--s->nclients]; break; }
    pthread_mutex_unlock(&s->mu);
    close(fd);
}

/* Accepts receivers (handing each the connection metadata) and queues the metadata they send. */
static void* sender_io(void* arg)
{
    sender* s = arg;
    while (!s->stop) {
        struct pollfd p[MAX_CLIENTS + 1];
        p[0].fd = s->listen_fd; p[0].events = POLLIN;
        pthread_mutex_lock(&s->mu);
        int n = s->nclients;
        for (int i = 0; i < n; i++) { p[i + 1].fd = s->clients[i]; p[i + 1].events = POLLIN; }
        pthread_mutex_unlock(&s->mu);
        if (poll(p, (nfds_t)n + 1, 100) <= 0) continue;
        if (p[0].revents & POLLIN) {
            int fd = accept4(s->listen_fd, NULL, NULL, SOCK_CLOEXEC);
            if (fd >= 0) {
                int one = 1;
                struct timeval tv = { .tv_sec = 2 };
                setsockopt(fd, IPPROTO_TCP, TCP_NODELAY, &one, sizeof one);
                setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
                pthread_mutex_lock(&s->mu);
                int ok = s->nclients < MAX_CLIENTS;
                for (int i = 0; ok && i < s->nconn_meta; i++)
                    ok = send_msg(fd, MSG_META, NULL, 0, s->conn_meta[i], strlen(s->conn_meta[i]) + 1) == 0;
                if (ok) s->clients[s->nclients++] = fd;
                pthread_mutex_unlock(&s->mu);
                if (!ok) close(fd);
            }
        }
        for (int i = 1; i <= n; i++) {
            if (!(p[i].revents & (POLLIN | POLLHUP | POLLERR))) continue;
            uint32_t type, len;
            char* payload;
            if (recv_msg(p[i].fd, &type, &payload, &len) != 0) { remove_client(s, p[i].fd); continue; }
            pthread_mutex_lock(&s->mu);
            if (type == MSG_META && s->inbox_count < MAX_META) {
                s->inbox[(s->inbox_head + s->inbox_count++) % MAX_META] = payload;
                payload = NULL;
                pthread_cond_broadcast(&s->cv);
            }
            pthread_mutex_unlock(&s->mu);
            free(payload);
        }
    }
    return NULL;
}

NDIlib_send_instance_t NDIlib_send_create(const NDIlib_send_create_t* p_create_settings)
{
    if (!p_create_settings || !p_create_settings->p_ndi_name || !*p_create_settings->p_ndi_name) return NULL;
    int fd = socket(AF_INET, SOCK_STREAM | SOCK_CLOEXEC, 0);
    struct sockaddr_in sa = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    socklen_t sl = sizeof sa;
    if (fd < 0 || bind(fd, (struct sockaddr*)&sa, sizeof sa) != 0 || listen(fd, 8) != 0
        || getsockname(fd, (struct sockaddr*)&sa, &sl) != 0) {
        if (fd >= 0) close(fd);
        return NULL;
    }
    sender* s = calloc(1, sizeof(sender));
    s->listen_fd = fd;
    pthread_mutex_init(&s->mu, NULL);
    pthread_cond_init(&s->cv, NULL);

    static int counter;
    char dir[512], name[512], tmp[1100];
    registry_dir(dir, sizeof dir);
    mkdir(dir, 0777);
    full_name(p_create_settings->p_ndi_name, name, sizeof name);
    snprintf(s->reg_path, sizeof s->reg_path, "%s/%d-%d.src", dir, (int)getpid(), __sync_add_and_fetch(&counter, 1));
    snprintf(tmp, sizeof tmp, "%s.tmp", s->reg_path);
    FILE* f = fopen(tmp, "w");
    if (f) {
        fprintf(f, "%s\n127.0.0.1:%d\n", name, ntohs(sa.sin_port));
        fclose(f);
        rename(tmp, s->reg_path);
    }
    pthread_create(&s->io, NULL, sender_io, s);
    return s;
}

void NDIlib_send_destroy(NDIlib_send_instance_t p_instance)
{
    sender* s = p_instance;
    if (!s) return;
    unlink(s->reg_path);
    s->stop = 1;
    pthread_join(s->io, NULL);
    close(s->listen_fd);
    for (int i = 0; i < s->nclients; i++) close(s->clients[i]);
    for (int i = 0; i < s->nconn_meta; i++) free(s->conn_meta[i]);
    for (int i = 0; i < s->inbox_count; i++) free(s->inbox[(s->inbox_head + i) % MAX_META]);
    free(s);
}

void NDIlib_send_send_video_v2(NDIlib_send_instance_t p_instance, const NDIlib_video_frame_v2_t* v)
{
    sender* s = p_instance;
    if (!s || !v || !v->p_data || v->xres <= 0 || v->yres <= 0) return;
    int stride = v->line_stride_in_bytes > 0 ? v->line_stride_in_bytes : v->xres * 4;
    video_hdr h = { v->xres, v->yres, v->FourCC, v->frame_rate_N, v->frame_rate_D, v->picture_aspect_ratio, v->frame_format_type, stride };
    pthread_mutex_lock(&s->mu);
    broadcast(s, MSG_VIDEO, &h, sizeof h, v->p_data, (size_t)stride * (size_t)v->yres);
    pthread_mutex_unlock(&s->mu);
}

/* Planar float audio goes on the wire with the channels packed back to back. */
static void send_planar(sender* s, int sample_rate, int channels, int samples, const float* data, int channel_stride)
{
    if (!s || !data || channels <= 0 || samples <= 0) return;
    size_t plane = (size_t)samples * sizeof(float);
    float* packed = malloc(plane * (size_t)channels);
    for (int c = 0; c < channels; c++)
        memcpy((char*)packed + plane * (size_t)c, (const char*)data + (size_t)channel_stride * (size_t)c, plane);
    audio_hdr h = { sample_rate, channels, samples };
    pthread_mutex_lock(&s->mu);
    broadcast(s, MSG_AUDIO, &h, sizeof h, packed, plane * (size_t)channels);
    pthread_mutex_unlock(&s->mu);
    free(packed);
}

void NDIlib_util_send_send_audio_interleaved_16s(NDIlib_send_instance_t p_instance, const NDIlib_audio_frame_interleaved_16s_t* a)
{
    if (!a || !a->p_data || a->no_channels <= 0 || a->no_samples <= 0) return;
    int ch = a->no_channels, ns = a->no_samples;
    float* planar = malloc(sizeof(float) * (size_t)ch * (size_t)ns);
    for (int i = 0; i < ns; i++)
        for (int c = 0; c < ch; c++)
            planar[(size_t)c * (size_t)ns + (size_t)i] = a->p_data[(size_t)i * (size_t)ch + (size_t)c] / 32768.0f;
    send_planar(p_instance, a->sample_rate, ch, ns, planar, ns * (int)sizeof(float));
    free(planar);
}

NDIlib_frame_type_e NDIlib_send_capture(NDIlib_send_instance_t p_instance, NDIlib_metadata_frame_t* p_metadata, uint32_t timeout_in_ms)
{
    sender* s = p_instance;
    if (!s || !p_metadata) return NDIlib_frame_type_none;
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += timeout_in_ms / 1000;
    until.tv_nsec += (long)(timeout_in_ms % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&s->mu);
    while (s->inbox_count == 0 && pthread_cond_timedwait(&s->cv, &s->mu, &until) == 0) {}
    char* item = NULL;
    if (s->inbox_count > 0) {
        item = s->inbox[s->inbox_head];
        s->inbox_head = (s->inbox_head + 1) % MAX_META;
        s->inbox_count--;
    }
    pthread_mutex_unlock(&s->mu);
    if (!item) return NDIlib_frame_type_none;
    p_metadata->p_data = item;
    p_metadata->length = (int)strlen(item);
    p_metadata->timecode = now_100ns();
    return NDIlib_frame_type_metadata;
}

void NDIlib_send_free_metadata(NDIlib_send_instance_t p_instance, const NDIlib_metadata_frame_t* p_metadata)
{
    (void)p_instance;
    if (p_metadata) free(p_metadata->p_data);
}

/* Sent to every receiver on connect, and to the ones already connected. */
void NDIlib_send_add_connection_metadata(NDIlib_send_instance_t p_instance, const NDIlib_metadata_frame_t* p_metadata)
{
    sender* s = p_instance;
    if (!s || !p_metadata || !p_metadata->p_data) return;
    pthread_mutex_lock(&s->mu);
    if (s->nconn_meta < MAX_META) {
        s->conn_meta[s->nconn_meta++] = strdup(p_metadata->p_data);
        broadcast(s, MSG_META, NULL, 0, p_metadata->p_data, strlen(p_metadata->p_data) + 1);
    }
    pthread_mutex_unlock(&s->mu);
}

/* ---- receiver ---- */

typedef struct {
    char name[512];
    char url[64];
    int fd;
    double next_try;
    pthread_mutex_t wmu;
    volatile int ptz;
    volatile int64_t video_total, audio_total, meta_total;
} receiver;

NDIlib_recv_instance_t NDIlib_recv_create_v3(const NDIlib_recv_create_v3_t* p_create_settings)
{
    if (!p_create_settings) return NULL;
    receiver* r = calloc(1, sizeof(receiver));
    const NDIlib_source_t* src = &p_create_settings->source_to_connect_to;
    if (src->p_ndi_name) snprintf(r->name, sizeof r->name, "%s", src->p_ndi_name);
    if (src->p_url_address) snprintf(r->url, sizeof r->url, "%s", src->p_url_address);
    r->fd = -1;
    pthread_mutex_init(&r->wmu, NULL);
    return r;
}

void NDIlib_recv_destroy(NDIlib_recv_instance_t p_instance)
{
    receiver* r = p_instance;
    if (!r) return;
    if (r->fd >= 0) close(r->fd);
    free(r);
}

/* Finds the source by NDI name (or uses its address) and connects; retried at most every 200 ms. */
static int recv_connect(receiver* r)
{
    if (now_s() < r->next_try) return -1;
    r->next_try = now_s() + 0.2;
    char url[64];
    snprintf(url, sizeof url, "%s", r->url);
    if (!*url) {
        reg_entry* entries = calloc(256, sizeof(reg_entry));
        int n = scan_registry(entries, 256);
        for (int i = 0; i < n; i++)
            if (strcmp(entries[i].name, r->name) == 0) { snprintf(url, sizeof url, "%s", entries[i].url); break; }
        free(entries);
    }
    int fd = *url ? tcp_connect(url) : -1;
    if (fd < 0) return -1;
    pthread_mutex_lock(&r->wmu);
    r->fd = fd;
    pthread_mutex_unlock(&r->wmu);
    return 0;
}

static void recv_drop(receiver* r)
{
    pthread_mutex_lock(&r->wmu);
    close(r->fd);
    r->fd = -1;
    r->ptz = 0;
    pthread_mutex_unlock(&r->wmu);
}

NDIlib_frame_type_e NDIlib_recv_capture_v2(NDIlib_recv_instance_t p_instance, NDIlib_video_frame_v2_t* v,
    NDIlib_audio_frame_v2_t* a, NDIlib_metadata_frame_t* m, uint32_t timeout_in_ms)
{
    /* Metadata from the source is only read for its capabilities; the engine never asks for it. */
    (void)m;
    receiver* r = p_instance;
    if (!r) return NDIlib_frame_type_error;
    if (r->fd < 0) {
        if (recv_connect(r) == 0) return NDIlib_frame_type_status_change;
        usleep((timeout_in_ms < 200 ? timeout_in_ms : 200) * 1000);
        return NDIlib_frame_type_none;
    }
    struct pollfd p = { .fd = r->fd, .events = POLLIN };
    if (poll(&p, 1, (int)timeout_in_ms) <= 0) return NDIlib_frame_type_none;
    uint32_t type, len;
    char* payload;
    if (recv_msg(r->fd, &type, &payload, &len) != 0) { recv_drop(r); return NDIlib_frame_type_status_change; }
    if (type == MSG_VIDEO && len >= sizeof(video_hdr)) {
        r->video_total++;
        if (v) {
            video_hdr h;
            memcpy(&h, payload, sizeof h);
            memmove(payload, payload + sizeof h, len - sizeof h);
            *v = (NDIlib_video_frame_v2_t){ h.xres, h.yres, h.fourcc, h.n, h.d, h.aspect, h.format, now_100ns(),
                (uint8_t*)payload, h.stride, NULL, now_100ns() };
            return NDIlib_frame_type_video;
        }
    } else if (type == MSG_AUDIO && len >= sizeof(audio_hdr)) {
        r->audio_total++;
        if (a) {
            audio_hdr h;
            memcpy(&h, payload, sizeof h);
            memmove(payload, payload + sizeof h, len - sizeof h);
            *a = (NDIlib_audio_frame_v2_t){ h.sample_rate, h.channels, h.samples, now_100ns(), (float*)payload,
                h.samples * (int)sizeof(float), NULL, now_100ns() };
            return NDIlib_frame_type_audio;
        }
    } else if (type == MSG_META) {
        r->meta_total++;
        /* A source announces PTZ through its capabilities metadata. */
        if (strstr(payload, "<ndi_capabilities") && strstr(payload, "ntk_ptz=\"true\"")) r->ptz = 1;
    }
    free(payload);
    return NDIlib_frame_type_none;
}

void NDIlib_recv_free_video_v2(NDIlib_recv_instance_t p_instance, const NDIlib_video_frame_v2_t* p_video_data)
{
    (void)p_instance;
    if (p_video_data) free(p_video_data->p_data);
}

void NDIlib_recv_free_audio_v2(NDIlib_recv_instance_t p_instance, const NDIlib_audio_frame_v2_t* p_audio_data)
{
    (void)p_instance;
    if (p_audio_data) free(p_audio_data->p_data);
}

void NDIlib_recv_get_performance(NDIlib_recv_instance_t p_instance, NDIlib_recv_performance_t* p_total, NDIlib_recv_performance_t* p_dropped)
{
    receiver* r = p_instance;
    if (p_total) *p_total = (NDIlib_recv_performance_t){ r ? r->video_total : 0, r ? r->audio_total : 0, r ? r->meta_total : 0 };
    /* Frames are read straight off the socket, so the stand-in never drops any. */
    if (p_dropped) *p_dropped = (NDIlib_recv_performance_t){ 0, 0, 0 };
}

void NDIlib_recv_get_queue(NDIlib_recv_instance_t p_instance, NDIlib_recv_queue_t* p_total)
{
    (void)p_instance;
    /* Nothing queues in the stand-in: TCP holds what has not been captured yet. */
    if (p_total) *p_total = (NDIlib_recv_queue_t){ 0, 0, 0 };
}

int NDIlib_recv_get_no_connections(NDIlib_recv_instance_t p_instance)
{
    receiver* r = p_instance;
    return r && r->fd >= 0 ? 1 : 0;
}

bool NDIlib_recv_ptz_is_supported(NDIlib_recv_instance_t p_instance)
{
    receiver* r = p_instance;
    return r && r->ptz;
}

/* PTZ commands travel to the source as metadata, one XML element each. */
static bool send_ptz(receiver* r, const char* fmt, double x, double y)
{
    if (!r || !r->ptz) return false;
    char xml[256];
    snprintf(xml, sizeof xml, fmt, x, y);
    pthread_mutex_lock(&r->wmu);
    bool ok = r->fd >= 0 && send_msg(r->fd, MSG_META, NULL, 0, xml, strlen(xml) + 1) == 0;
    pthread_mutex_unlock(&r->wmu);
    return ok;
}

bool NDIlib_recv_ptz_pan_tilt(NDIlib_recv_instance_t p, float pan, float tilt)
{
    return send_ptz(p, "<ntk_ptz_pan_tilt pan=\"%f\" tilt=\"%f\"/>", pan, tilt);
}

bool NDIlib_recv_ptz_pan_tilt_speed(NDIlib_recv_instance_t p, float pan_speed, float tilt_speed)
{
    return send_ptz(p, "<ntk_ptz_pan_tilt_speed pan_speed=\"%f\" tilt_speed=\"%f\"/>", pan_speed, tilt_speed);
}

bool NDIlib_recv_ptz_zoom(NDIlib_recv_instance_t p, float zoom)
{
    return send_ptz(p, "<ntk_ptz_zoom zoom=\"%f\"/>", zoom, 0);
}

bool NDIlib_recv_ptz_zoom_speed(NDIlib_recv_instance_t p, float zoom_speed)
{
    return send_ptz(p, "<ntk_ptz_zoom_speed zoom_speed=\"%f\"/>", zoom_speed, 0);
}
