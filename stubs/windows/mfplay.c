/* Stand-in for Media Foundation's player (mfplay.dll): MFPCreateMediaPlayer hands out a COM object in
   IMFPMediaPlayer's vtable order. Media is opened for real with libavformat and the player keeps a real
   playback clock, but it renders nothing: no frames reach the video window and no sound is played. */
#include <libavformat/avformat.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "winstub.h"

#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_POINTER ((int32_t)0x80004003)
#define E_INVALIDARG ((int32_t)0x80070057)
#define MF_E_INVALIDREQUEST ((int32_t)0xC00D36B2)
#define MF_E_INVALIDSTREAMNUMBER ((int32_t)0xC00D36B3)
#define MF_E_UNSUPPORTED_BYTESTREAM_TYPE ((int32_t)0xC00D36C4)
#define MF_E_ATTRIBUTENOTFOUND ((int32_t)0xC00D36E6)
#define MF_E_SHUTDOWN ((int32_t)0xC00D3E85)

enum { STATE_EMPTY, STATE_STOPPED, STATE_PLAYING, STATE_PAUSED, STATE_SHUTDOWN };
enum { EVENT_PLAY, EVENT_PAUSE, EVENT_STOP, EVENT_POSITION_SET, EVENT_RATE_SET, EVENT_MEDIAITEM_CREATED,
       EVENT_MEDIAITEM_SET, EVENT_FRAME_STEP, EVENT_MEDIAITEM_CLEARED, EVENT_ERROR = 10, EVENT_PLAYBACK_ENDED };
enum { KIND_OTHER, KIND_AUDIO, KIND_VIDEO };

typedef struct { uint32_t data1; uint16_t data2, data3; uint8_t data4[8]; } GUID;
static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID IID_IMFPMediaPlayer = { 0xA714590A, 0x58AF, 0x430A, { 0x85, 0xBF, 0x44, 0xF5, 0xEC, 0x83, 0x8D, 0x85 } };
static const GUID IID_IMFPMediaItem = { 0x90EB3E6B, 0xECBF, 0x45CC, { 0xB1, 0xDA, 0xC6, 0xFE, 0x3E, 0xA7, 0x0D, 0x57 } };
static const GUID MF_MT_MAJOR_TYPE = { 0x48EBA18E, 0xF8C9, 0x4687, { 0xBF, 0x11, 0x0A, 0x74, 0xC9, 0xF9, 0x6A, 0x8F } };
static const GUID MF_SD_LANGUAGE = { 0x00AF2180, 0xBDC2, 0x423C, { 0xAB, 0xCA, 0xF5, 0x03, 0x59, 0x3B, 0xC1, 0x21 } };
static const GUID MFMediaType_Audio = { 0x73647561, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 } };
static const GUID MFMediaType_Video = { 0x73646976, 0x0000, 0x0010, { 0x80, 0x00, 0x00, 0xAA, 0x00, 0x38, 0x9B, 0x71 } };

typedef struct { void **vtbl; } com;
typedef struct { int kind, selected, width, height; char language[16]; } stream;
typedef struct { void **vtbl; long refs; uintptr_t user; int64_t duration; uint32_t count; stream *streams; } item;
typedef struct { int32_t type, result; void *player; int32_t state; void *properties; item *item; uintptr_t user; } event;
typedef struct node { event e; char *url; struct node *next; } node;
typedef struct {
    void **vtbl; long refs;
    pthread_mutex_t lock; pthread_cond_t wake; pthread_t thread; int running;
    int state; item *item; int64_t base; double since; float rate;
    com *callback; node *head, *tail;
} player;

#define CALL(object, slot, type) ((type)((com *)(object))->vtbl[slot])
#define ADDREF(object) CALL(object, 1, long (*)(void *))(object)
#define RELEASE(object) CALL(object, 2, long (*)(void *))(object)

static int32_t not_implemented(void) { return E_NOTIMPL; }
static int32_t done(void) { return S_OK; }

static double seconds(void) {
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static int32_t query(void *self, const GUID *iid, const GUID *own, void **out) {
    if (!out) return E_POINTER;
    *out = NULL;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) != 0 && memcmp(iid, own, sizeof(GUID)) != 0) return E_NOINTERFACE;
    ADDREF(self);
    *out = self;
    return S_OK;
}

static long add_ref(long *refs) { return __atomic_add_fetch(refs, 1, __ATOMIC_SEQ_CST); }

/* The media item */
static int32_t item_query(item *self, const GUID *iid, void **out) { return query(self, iid, &IID_IMFPMediaItem, out); }
static long item_add_ref(item *self) { return add_ref(&self->refs); }

static long item_release(item *self) {
    long refs = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) { free(self->streams); free(self); }
    return refs;
}

static int32_t item_get_user_data(item *self, uintptr_t *user) { *user = self->user; return S_OK; }
static int32_t item_set_user_data(item *self, uintptr_t user) { self->user = user; return S_OK; }

static int32_t item_get_duration(item *self, const GUID *format, PROPVARIANT *value) {
    (void)format;
    memset(value, 0, sizeof(PROPVARIANT));
    value->vt = 21; /* VT_UI8 */
    value->int64 = self->duration;
    return S_OK;
}

static int32_t item_get_number_of_streams(item *self, uint32_t *count) { *count = self->count; return S_OK; }

static int32_t item_get_stream_selection(item *self, uint32_t index, int *enabled) {
    if (index >= self->count) return MF_E_INVALIDSTREAMNUMBER;
    *enabled = self->streams[index].selected;
    return S_OK;
}

static int32_t item_set_stream_selection(item *self, uint32_t index, int enabled) {
    if (index >= self->count) return MF_E_INVALIDSTREAMNUMBER;
    self->streams[index].selected = enabled != 0;
    return S_OK;
}

static int32_t item_get_stream_attribute(item *self, uint32_t index, const GUID *key, PROPVARIANT *value) {
    memset(value, 0, sizeof(PROPVARIANT));
    if (index >= self->count) return MF_E_INVALIDSTREAMNUMBER;
    stream *s = &self->streams[index];
    if (memcmp(key, &MF_MT_MAJOR_TYPE, sizeof(GUID)) == 0 && s->kind != KIND_OTHER) {
        value->vt = VT_CLSID;
        value->pointer = malloc(sizeof(GUID));
        memcpy(value->pointer, s->kind == KIND_AUDIO ? &MFMediaType_Audio : &MFMediaType_Video, sizeof(GUID));
        return S_OK;
    }
    if (memcmp(key, &MF_SD_LANGUAGE, sizeof(GUID)) == 0 && s->language[0]) {
        value->vt = VT_LPWSTR;
        value->pointer = widen(s->language, malloc(sizeof(s->language) * sizeof(WCHAR)), sizeof(s->language));
        return S_OK;
    }
    return MF_E_ATTRIBUTENOTFOUND;
}

static void *item_vtbl[] = {
    item_query, item_add_ref, item_release,
    not_implemented, not_implemented, not_implemented, /* GetMediaPlayer, GetURL, GetObject */
    item_get_user_data, item_set_user_data,
    not_implemented, not_implemented, not_implemented, not_implemented, not_implemented, /* Get/SetStartStopPosition, HasVideo, HasAudio, IsProtected */
    item_get_duration, item_get_number_of_streams, item_get_stream_selection, item_set_stream_selection, item_get_stream_attribute,
    not_implemented, not_implemented, not_implemented, not_implemented /* GetPresentationAttribute, GetCharacteristics, SetStreamSink, GetMetadata */
};

/* Opens the media with libavformat; the first stream of each kind starts selected. */
static item *open_item(const char *url, uintptr_t user) {
    AVFormatContext *format = NULL;
    av_log_set_level(AV_LOG_QUIET);
    if (avformat_open_input(&format, url, NULL, NULL) < 0) return NULL;
    item *result = NULL;
    int audio = 0, video = 0;
    if (avformat_find_stream_info(format, NULL) >= 0) {
        result = calloc(1, sizeof(item));
        result->vtbl = item_vtbl;
        result->refs = 1;
        result->user = user;
        result->duration = format->duration == AV_NOPTS_VALUE ? 0 : format->duration * 10000000 / AV_TIME_BASE;
        result->count = format->nb_streams;
        result->streams = calloc(format->nb_streams + 1, sizeof(stream));
        for (unsigned int i = 0; i < format->nb_streams; i++) {
            AVCodecParameters *codec = format->streams[i]->codecpar;
            AVDictionaryEntry *language = av_dict_get(format->streams[i]->metadata, "language", NULL, 0);
            stream *s = &result->streams[i];
            s->kind = codec->codec_type == AVMEDIA_TYPE_AUDIO ? KIND_AUDIO : codec->codec_type == AVMEDIA_TYPE_VIDEO ? KIND_VIDEO : KIND_OTHER;
            s->selected = (s->kind == KIND_AUDIO && !audio++) || (s->kind == KIND_VIDEO && !video++);
            s->width = codec->width;
            s->height = codec->height;
            if (language) strncpy(s->language, language->value, sizeof(s->language) - 1);
        }
    }
    avformat_close_input(&format);
    if (result && !audio && !video) { item_release(result); result = NULL; }
    return result;
}

/* The player: events go to the callback from the player's own thread, one at a time, in order. */
static int64_t position(player *p) {
    int64_t at = p->base;
    if (p->state == STATE_PLAYING) at += (int64_t)((seconds() - p->since) * 1e7 * p->rate);
    if (p->item && at > p->item->duration) at = p->item->duration;
    return at;
}

static void set_position(player *p, int64_t at) {
    p->base = at;
    p->since = seconds();
}

static void post(player *p, int type, int32_t result, item *subject, uintptr_t user, char *url) {
    node *n = calloc(1, sizeof(node));
    n->e.type = type;
    n->e.result = result;
    n->e.player = p;
    n->e.state = p->state;
    n->e.item = subject;
    n->e.user = user;
    n->url = url;
    if (subject) item_add_ref(subject);
    if (p->tail) p->tail->next = n; else p->head = n;
    p->tail = n;
    pthread_cond_signal(&p->wake);
}

static void *run(void *argument) {
    player *p = argument;
    pthread_mutex_lock(&p->lock);
    while (p->running) {
        node *n = p->head;
        if (!n) {
            if (p->state == STATE_PLAYING && p->item && position(p) >= p->item->duration) {
                p->state = STATE_STOPPED;
                set_position(p, 0);
                post(p, EVENT_PLAYBACK_ENDED, S_OK, p->item, 0, NULL);
            } else if (p->state == STATE_PLAYING && p->item) {
                double wait = (p->item->duration - position(p)) / 1e7 / p->rate + 0.001;
                struct timespec until;
                clock_gettime(CLOCK_REALTIME, &until);
                double end = until.tv_sec + until.tv_nsec / 1e9 + wait;
                until.tv_sec = (time_t)end;
                until.tv_nsec = (long)((end - (time_t)end) * 1e9);
                pthread_cond_timedwait(&p->wake, &p->lock, &until);
            } else {
                pthread_cond_wait(&p->wake, &p->lock);
            }
            continue;
        }
        p->head = n->next;
        if (!p->head) p->tail = NULL;
        pthread_mutex_unlock(&p->lock);
        if (n->url) {
            n->e.item = open_item(n->url, n->e.user);
            n->e.result = n->e.item ? S_OK : MF_E_UNSUPPORTED_BYTESTREAM_TYPE;
        }
        CALL(p->callback, 3, void (*)(com *, event *))(p->callback, &n->e);
        if (n->e.item) item_release(n->e.item);
        free(n->url);
        free(n);
        pthread_mutex_lock(&p->lock);
    }
    pthread_mutex_unlock(&p->lock);
    return NULL;
}

static int32_t player_shutdown(player *p) {
    pthread_mutex_lock(&p->lock);
    int running = p->running;
    p->running = 0;
    p->state = STATE_SHUTDOWN;
    pthread_cond_signal(&p->wake);
    pthread_mutex_unlock(&p->lock);
    if (!running) return S_OK;
    pthread_join(p->thread, NULL);
    for (node *n = p->head, *next; n; n = next) {
        next = n->next;
        if (n->e.item) item_release(n->e.item);
        free(n->url);
        free(n);
    }
    p->head = p->tail = NULL;
    if (p->item) item_release(p->item);
    p->item = NULL;
    RELEASE(p->callback);
    return S_OK;
}

static int32_t player_query(player *self, const GUID *iid, void **out) { return query(self, iid, &IID_IMFPMediaPlayer, out); }
static long player_add_ref(player *self) { return add_ref(&self->refs); }

static long player_release(player *self) {
    long refs = __atomic_sub_fetch(&self->refs, 1, __ATOMIC_SEQ_CST);
    if (refs == 0) {
        player_shutdown(self);
        pthread_mutex_destroy(&self->lock);
        pthread_cond_destroy(&self->wake);
        free(self);
    }
    return refs;
}

/* Takes the lock and answers whether the player has what the call needs: not shut down, and an item where one is needed. */
static int32_t enter(player *p, int needs_item) {
    pthread_mutex_lock(&p->lock);
    int32_t hr = p->state == STATE_SHUTDOWN ? MF_E_SHUTDOWN : needs_item && !p->item ? MF_E_INVALIDREQUEST : S_OK;
    if (hr != S_OK) pthread_mutex_unlock(&p->lock);
    return hr;
}

static int32_t leave(player *p) { pthread_mutex_unlock(&p->lock); return S_OK; }

static int32_t change_state(player *p, int state, int type) {
    int32_t hr = enter(p, 1);
    if (hr) return hr;
    int64_t at = state == STATE_STOPPED ? 0 : position(p);
    p->state = state;
    set_position(p, state == STATE_PLAYING && at >= p->item->duration ? 0 : at);
    post(p, type, S_OK, p->item, 0, NULL);
    return leave(p);
}

static int32_t player_play(player *p) { return change_state(p, STATE_PLAYING, EVENT_PLAY); }
static int32_t player_pause(player *p) { return change_state(p, STATE_PAUSED, EVENT_PAUSE); }
static int32_t player_stop(player *p) { return change_state(p, STATE_STOPPED, EVENT_STOP); }

static int32_t player_set_position(player *p, const GUID *format, const PROPVARIANT *value) {
    (void)format;
    if (value->vt != VT_I8) return E_INVALIDARG;
    int32_t hr = enter(p, 1);
    if (hr) return hr;
    set_position(p, value->int64 < 0 ? 0 : value->int64 > p->item->duration ? p->item->duration : value->int64);
    post(p, EVENT_POSITION_SET, S_OK, p->item, 0, NULL);
    return leave(p);
}

static int32_t player_get_position(player *p, const GUID *format, PROPVARIANT *value) {
    (void)format;
    memset(value, 0, sizeof(PROPVARIANT));
    int32_t hr = enter(p, 1);
    if (hr) return hr;
    value->vt = VT_I8;
    value->int64 = position(p);
    return leave(p);
}

static int32_t player_set_rate(player *p, float rate) {
    if (!(rate > 0)) return E_INVALIDARG;
    int32_t hr = enter(p, 1);
    if (hr) return hr;
    set_position(p, position(p));
    p->rate = rate;
    post(p, EVENT_RATE_SET, S_OK, p->item, 0, NULL);
    return leave(p);
}

static int32_t player_get_state(player *p, int32_t *state) { *state = p->state; return S_OK; }

static int32_t player_create_media_item_from_url(player *p, const WCHAR *url, int sync, uintptr_t user, void **out) {
    (void)out;
    if (sync) return E_NOTIMPL;
    int32_t hr = enter(p, 0);
    if (hr) return hr;
    post(p, EVENT_MEDIAITEM_CREATED, S_OK, NULL, user, narrow(url));
    return leave(p);
}

static int32_t player_set_media_item(player *p, item *subject) {
    if (!subject) return E_POINTER;
    int32_t hr = enter(p, 0);
    if (hr) return hr;
    item_add_ref(subject);
    if (p->item) item_release(p->item);
    p->item = subject;
    p->state = STATE_STOPPED;
    set_position(p, 0);
    post(p, EVENT_MEDIAITEM_SET, S_OK, subject, 0, NULL);
    return leave(p);
}

static int32_t player_clear_media_item(player *p) {
    int32_t hr = enter(p, 1);
    if (hr) return hr;
    p->state = STATE_EMPTY;
    post(p, EVENT_MEDIAITEM_CLEARED, S_OK, p->item, 0, NULL);
    item_release(p->item);
    p->item = NULL;
    return leave(p);
}

static int32_t player_get_native_video_size(player *p, int32_t *video, int32_t *ratio) {
    int32_t hr = enter(p, 1);
    if (hr) return hr;
    int32_t width = 0, height = 0;
    for (uint32_t i = 0; i < p->item->count; i++) {
        stream *s = &p->item->streams[i];
        if (s->kind == KIND_VIDEO && s->selected) { width = s->width; height = s->height; break; }
    }
    if (video) { video[0] = width; video[1] = height; }
    if (ratio) { ratio[0] = width; ratio[1] = height; }
    return leave(p);
}

static void *player_vtbl[] = {
    player_query, player_add_ref, player_release,
    player_play, player_pause, player_stop, not_implemented, /* FrameStep */
    player_set_position, player_get_position, not_implemented, /* GetDuration */
    player_set_rate, not_implemented, not_implemented, /* GetRate, GetSupportedRates */
    player_get_state, player_create_media_item_from_url, not_implemented, /* CreateMediaItemFromObject */
    player_set_media_item, player_clear_media_item, not_implemented, /* GetMediaItem */
    not_implemented, not_implemented, not_implemented, not_implemented, /* Get/SetVolume, Get/SetBalance */
    not_implemented, done, /* GetMute, SetMute */
    player_get_native_video_size, not_implemented, not_implemented, not_implemented, /* GetIdealVideoSize, Get/SetVideoSourceRect */
    done, not_implemented, not_implemented, /* SetAspectRatioMode, GetAspectRatioMode, GetVideoWindow */
    done, done, not_implemented, /* UpdateVideo, SetBorderColor, GetBorderColor */
    not_implemented, not_implemented, not_implemented, /* InsertEffect, RemoveEffect, RemoveAllEffects */
    player_shutdown
};

int32_t MFPCreateMediaPlayer(const WCHAR *url, int startPlayback, uint32_t options, com *callback, void *window, player **out) {
    (void)startPlayback; (void)options; (void)window;
    if (!out || !callback) return E_POINTER;
    *out = NULL;
    if (url) return E_NOTIMPL;
    player *p = calloc(1, sizeof(player));
    p->vtbl = player_vtbl;
    p->refs = 1;
    p->rate = 1;
    p->running = 1;
    p->callback = callback;
    ADDREF(callback);
    pthread_mutex_init(&p->lock, NULL);
    pthread_cond_init(&p->wake, NULL);
    pthread_create(&p->thread, NULL, run, p);
    *out = p;
    return S_OK;
}
