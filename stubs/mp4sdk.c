/* Stand-in for the Axxon (formerly mediaCapture) MP4 SDK, mp4sdk.dll, and the
 * MP4 encoder hardware it drives: neither can be had here. Built as
 * libmp4sdk.so, which Mono loads for DllImport("mp4sdk.dll"). It keeps each
 * encoder's state, creates the files that recordings and clips name, and
 * saves a blank frame as the still. Only the functions that PelnoVoMP4 and
 * PelnoVoDVR call are here. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include "stillframe.h"

#define MAX_APIS     8
#define MAX_ENCODERS 16
#define NAME_LEN     256   /* the smallest buffer a caller hands in */

struct api {
    int in_use;
    int last_code;
    char last_message[NAME_LEN];
};

struct encoder {
    int in_use;
    int api;
    int preview_window;
    int preview_playing;
    int volume;
    int mute;
    int still_valid;
    int avi;
    int file_number;
    char file[NAME_LEN];
    int file_start;
    int recording;
    char clip[NAME_LEN];
    int clip_start;
    int clip_recording;
    int clip_number;
    int clip_max_duration;
    int clip_preroll;
};

static struct api apis[MAX_APIS + 1];
static struct encoder encoders[MAX_ENCODERS + 1];

static struct api *get_api(int h)
{
    if (h < 1 || h > MAX_APIS || !apis[h].in_use)
        return NULL;
    return &apis[h];
}

static struct encoder *get_encoder(int h)
{
    if (h < 1 || h > MAX_ENCODERS || !encoders[h].in_use)
        return NULL;
    return &encoders[h];
}

static void set_error(struct api *a, int code, const char *message)
{
    a->last_code = code;
    snprintf(a->last_message, sizeof(a->last_message), "%s", message);
}

static int create_file(const char *name)
{
    FILE *f;
    if (name == NULL || name[0] == '\0')
        return 0;
    f = fopen(name, "wb");
    if (f == NULL)
        return 0;
    return fclose(f) == 0;
}

/* The template with %FILENUM% replaced by the number, and the extension
 * added where the file name has none. */
static void eval_template(const char *tmpl, const char *ext, int number, char *out)
{
    const char *key = "%FILENUM%";
    const char *p = tmpl;
    const char *hit;
    const char *base;
    size_t len = 0;

    out[0] = '\0';
    while ((hit = strstr(p, key)) != NULL) {
        len += snprintf(out + len, NAME_LEN - len, "%.*s%d", (int)(hit - p), p, number);
        if (len >= NAME_LEN)
            return;
        p = hit + strlen(key);
    }
    len += snprintf(out + len, NAME_LEN - len, "%s", p);
    if (len >= NAME_LEN)
        return;
    base = strrchr(out, '/');
    if (base == NULL || strrchr(out, '\\') > base)
        base = strrchr(out, '\\');
    if (strchr(base ? base : out, '.') == NULL && ext != NULL && ext[0] != '\0')
        snprintf(out + len, NAME_LEN - len, ".%s", ext);
}

static const char *file_type(struct encoder *e)
{
    return e->avi ? "avi" : "asf";
}

static int open_encoder(int api_handle, const char *address)
{
    struct api *a = get_api(api_handle);
    int h;

    if (a == NULL)
        return 0;
    if (address == NULL || address[0] == '\0') {
        set_error(a, 3, "Encoder address is empty");
        return 0;
    }
    for (h = 1; h <= MAX_ENCODERS; h++) {
        if (!encoders[h].in_use) {
            memset(&encoders[h], 0, sizeof(encoders[h]));
            encoders[h].in_use = 1;
            encoders[h].api = api_handle;
            encoders[h].volume = 100;
            encoders[h].avi = 1;
            set_error(a, 0, "OK");
            return h;
        }
    }
    set_error(a, 1, "No encoder handle left");
    return 0;
}

char *mp4api_version(void)
{
    return strdup("1.1.17-0");
}

int mp4api_init(void)
{
    int h;
    for (h = 1; h <= MAX_APIS; h++) {
        if (!apis[h].in_use) {
            apis[h].in_use = 1;
            set_error(&apis[h], 0, "OK");
            return h;
        }
    }
    return 0;
}

int mp4api_shutdown(int api_handle)
{
    struct api *a = get_api(api_handle);
    int h;

    if (a == NULL)
        return 0;
    for (h = 1; h <= MAX_ENCODERS; h++)
        if (encoders[h].in_use && encoders[h].api == api_handle)
            encoders[h].in_use = 0;
    a->in_use = 0;
    return 1;
}

int mp4api_error_GetLastCode(int api_handle)
{
    struct api *a = get_api(api_handle);
    return a ? a->last_code : 1;
}

char *mp4api_error_GetLastMessage(int api_handle)
{
    struct api *a = get_api(api_handle);
    return strdup(a ? a->last_message : "No SDK handle");
}

int mp4api_encoder_open(int api_handle, const char *address, const char *user, const char *password,
                        int preview_window, int callback_window, int callback_message)
{
    int h = open_encoder(api_handle, address);
    if (h != 0)
        encoders[h].preview_window = preview_window;
    return h;
}

int mp4api_encoder_openEx2(int api_handle, const char *address, const char *multicast_address,
                           const char *user, const char *password,
                           int cmd_port, int auth_port, int video_port, int audio_port,
                           int preview_window, int callback_window, int callback_message)
{
    return mp4api_encoder_open(api_handle, address, user, password,
                               preview_window, callback_window, callback_message);
}

int mp4api_encoder_close(int encoder_handle)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL)
        return 0;
    e->in_use = 0;
    return 1;
}

int mp4api_encoder_GetFileInfo(int encoder_handle, char *file_name, int *file_start_time)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL)
        return 0;
    strcpy(file_name, e->file);
    *file_start_time = e->file_start;
    return 1;
}

int mp4api_encoder_templateEval(int encoder_handle, const char *tmpl, char *file_name)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL)
        return 0;
    eval_template(tmpl, file_type(e), e->file_number, file_name);
    return 1;
}

int mp4api_templateEval(const char *tmpl, const char *file_extension, int file_number, char *file_name)
{
    eval_template(tmpl, file_extension, file_number, file_name);
    return 1;
}

int mp4api_preview_SetWindow(int encoder_handle, int preview_window)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL)
        return 0;
    e->preview_window = preview_window;
    return 1;
}

int mp4api_preview_Play(int encoder_handle)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL)
        return 0;
    e->preview_playing = 1;
    return 1;
}

int mp4api_preview_Pause(int encoder_handle)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL)
        return 0;
    e->preview_playing = 0;
    return 1;
}

int mp4api_preview_GetVolume(int encoder_handle)
{
    struct encoder *e = get_encoder(encoder_handle);
    return e ? e->volume : 0;
}

int mp4api_preview_SetVolume(int encoder_handle, int volume)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL)
        return 0;
    e->volume = volume;
    return 1;
}

int mp4api_preview_Mute(int encoder_handle, int mute)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL)
        return 0;
    e->mute = mute;
    return 1;
}

int mp4api_image_GrabStill(int encoder_handle, int wait)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL)
        return 0;
    e->still_valid = 1;
    return 1;
}

int mp4api_image_IsStillValid(int encoder_handle)
{
    struct encoder *e = get_encoder(encoder_handle);
    return e ? e->still_valid : 0;
}

int mp4api_image_SaveStill(int encoder_handle, const char *file_name)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL || !e->still_valid)
        return 0;
    return stillframe_save_bmp(file_name);
}

int mp4api_record_SetFileType(int encoder_handle, int avi)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL)
        return 0;
    e->avi = avi;
    return 1;
}

int mp4api_record_Start(int encoder_handle, const char *file_name, int user_file_id)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL)
        return 0;
    if (!create_file(file_name)) {
        set_error(&apis[e->api], 0x200, "Cannot create the record file");
        return 0;
    }
    snprintf(e->file, sizeof(e->file), "%s", file_name);
    e->file_number = user_file_id;
    e->file_start = (int)time(NULL);
    e->recording = 1;
    return 1;
}

int mp4api_record_Stop(int encoder_handle)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL || !e->recording)
        return 0;
    e->recording = 0;
    return 1;
}

int mp4api_record_ScheduleStart(int encoder_handle, const char *file_template, int duration,
                                int initial_file_number, int n_files)
{
    struct encoder *e = get_encoder(encoder_handle);
    char file_name[NAME_LEN];

    if (e == NULL)
        return 0;
    eval_template(file_template, file_type(e), initial_file_number, file_name);
    return mp4api_record_Start(encoder_handle, file_name, initial_file_number);
}

int mp4api_record_ScheduleStop(int encoder_handle)
{
    return mp4api_record_Stop(encoder_handle);
}

int mp4api_clip_Start(int encoder_handle, const char *file_template, int clip_file_number,
                      int clip_max_duration, int clip_preroll)
{
    struct encoder *e = get_encoder(encoder_handle);
    char file_name[NAME_LEN];

    if (e == NULL)
        return 0;
    eval_template(file_template, file_type(e), clip_file_number, file_name);
    if (!create_file(file_name)) {
        set_error(&apis[e->api], 0x200, "Cannot create the clip file");
        return 0;
    }
    snprintf(e->clip, sizeof(e->clip), "%s", file_name);
    e->clip_start = (int)time(NULL);
    e->clip_number = clip_file_number;
    e->clip_max_duration = clip_max_duration;
    e->clip_preroll = clip_preroll;
    e->clip_recording = 1;
    return 1;
}

int mp4api_clip_Stop(int encoder_handle)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL || !e->clip_recording)
        return 0;
    e->clip_recording = 0;
    return 1;
}

int mp4api_clip_GetFileInfo(int encoder_handle, char *file_name, int *file_start_time, int *file_duration,
                            int *file_id, int *preroll_gops, int *max_duration_secs)
{
    struct encoder *e = get_encoder(encoder_handle);
    if (e == NULL)
        return 0;
    strcpy(file_name, e->clip);
    *file_start_time = e->clip_start;
    *file_duration = e->clip_recording ? (int)time(NULL) - e->clip_start : 0;
    *file_id = e->clip_number;
    *preroll_gops = e->clip_preroll;
    *max_duration_secs = e->clip_max_duration;
    return 1;
}
