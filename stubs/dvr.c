/* Stand-in for the "PelnoVo Marine - Digital Video Inspector" DVR program,
 * which can't be had here. A small UDP server on 127.0.0.1 that answers the
 * text commands PelnoVoDVR sends, the way the code reads each reply, and does
 * the DVR's plain work in the folders it is told: it creates the record, clip
 * and black-box files and writes each still as a blank BMP frame. Once it
 * listens it says so, then prints each command received on a line of its own.
 *
 *   dvr-standin PORT [MEDIATYPE [STILLDELAY]]
 *     MEDIATYPE: mpg (default), avi, asf, mp4, ts
 *     STILLDELAY: milliseconds it takes to save a still before it answers (default 0)
 */
#include <arpa/inet.h>
#include <netinet/in.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/time.h>
#include <unistd.h>
#include "stillframe.h"

#define MSG_LEN      4096
#define NAME_LEN     1024
#define MAX_SETTINGS 64

struct setting {
    char key[64];
    char value[NAME_LEN];
};

static struct setting settings[MAX_SETTINGS];
static int n_settings;
static const char *media_type = "mpg";
static int recording;
static double record_start;
static char record_file[NAME_LEN];
static int blackbox_number;
static int sequence_no;
static int still_delay;

static double now(void)
{
    struct timeval tv;
    gettimeofday(&tv, NULL);
    return tv.tv_sec + tv.tv_usec / 1e6;
}

static const char *setting(const char *key)
{
    int i;
    for (i = 0; i < n_settings; i++)
        if (strcmp(settings[i].key, key) == 0)
            return settings[i].value;
    return "";
}

static void keep_setting(const char *key, size_t key_len, const char *value, size_t value_len)
{
    int i;
    for (i = 0; i < n_settings; i++)
        if (strlen(settings[i].key) == key_len && strncmp(settings[i].key, key, key_len) == 0)
            break;
    if (i == MAX_SETTINGS || key_len >= sizeof(settings[i].key))
        return;
    if (i == n_settings)
        n_settings++;
    snprintf(settings[i].key, sizeof(settings[i].key), "%.*s", (int)key_len, key);
    snprintf(settings[i].value, sizeof(settings[i].value), "%.*s", (int)value_len, value);
}

/* key="value" or key=value pairs, separated by spaces */
static void parse_setup(const char *p)
{
    const char *key, *eq, *value, *end;

    while (*p != '\0') {
        while (*p == ' ')
            p++;
        key = p;
        eq = strchr(p, '=');
        if (eq == NULL)
            return;
        if (eq[1] == '"') {
            value = eq + 2;
            end = strchr(value, '"');
            if (end == NULL)
                end = value + strlen(value);
            p = *end ? end + 1 : end;
        } else {
            value = eq + 1;
            end = strchr(value, ' ');
            if (end == NULL)
                end = value + strlen(value);
            p = end;
        }
        keep_setting(key, eq - key, value, end - value);
    }
}

static int create_file(const char *name)
{
    FILE *f = name[0] ? fopen(name, "wb") : NULL;
    if (f == NULL)
        return 0;
    return fclose(f) == 0;
}

static void answer(const char *cmd, char *reply)
{
    char name[NAME_LEN];
    const char *file;
    size_t len;

    if (strcmp(cmd, "get mediaType") == 0) {
        snprintf(reply, MSG_LEN, "CINSP: mediaType=%s", media_type);
    } else if (strcmp(cmd, "get store_now") == 0) {
        snprintf(reply, MSG_LEN, "CINSP: timecode=%.1f filename=%s",
                 recording ? now() - record_start : 0.0, record_file);
    } else if (strcmp(cmd, "get sequence_no") == 0) {
        snprintf(reply, MSG_LEN, "CINSP: sequence_no=%d", sequence_no);
    } else if (strcmp(cmd, "preview emulate") == 0) {
        snprintf(reply, MSG_LEN, "CINSP: set preview REMOTE OK");
    } else if (strncmp(cmd, "set setup ", 10) == 0) {
        parse_setup(cmd + 10);
        snprintf(reply, MSG_LEN, "CINSP: SETUP ok");
    } else if (strcmp(cmd, "record") == 0) {
        snprintf(name, sizeof(name), "%s/%s.%s", setting("store_path"), setting("store_prefix"), media_type);
        if (!create_file(name)) {
            snprintf(reply, MSG_LEN, "CINSP: ERR RECORD failed - cannot create %s", name);
            return;
        }
        snprintf(record_file, sizeof(record_file), "%s", name);
        record_start = now();
        recording = 1;
        snprintf(reply, MSG_LEN, "CINSP: RECORD ok");
    } else if (strcmp(cmd, "stop") == 0) {
        recording = 0;
        snprintf(reply, MSG_LEN, "CINSP: STOP ok");
    } else if (strncmp(cmd, "clipstart ", 10) == 0 || strncmp(cmd, "clipfor ", 8) == 0) {
        /* clipstart FILE, or clipfor SECONDS FILE */
        if (strncmp(cmd, "clipstart ", 10) == 0) {
            file = cmd + 10;
        } else {
            file = strchr(cmd + 8, ' ');
            file = file ? file + 1 : "";
        }
        if (!create_file(file))
            snprintf(reply, MSG_LEN, "CINSP: ERR CLIPSTART failed - cannot create %s", file);
        else
            snprintf(reply, MSG_LEN, "CINSP: CLIPSTART ok %s", file);
    } else if (strcmp(cmd, "clipstop") == 0) {
        snprintf(reply, MSG_LEN, "CINSP: CLIPSTOP ok");
    } else if (strcmp(cmd, "bbstart") == 0) {
        snprintf(name, sizeof(name), "%s/blackbox%d.%s", setting("store_path"), ++blackbox_number, media_type);
        if (!create_file(name))
            snprintf(reply, MSG_LEN, "CINSP: ERR BBSTART failed - cannot create %s", name);
        else
            snprintf(reply, MSG_LEN, "CINSP: BBSTART ok%s", name);
    } else if (strcmp(cmd, "bbstop") == 0) {
        snprintf(reply, MSG_LEN, "CINSP: BBSTOP ok");
    } else if (strncmp(cmd, "still ", 6) == 0) {
        /* the DVR saves its stills as BMP: .jpg becomes .bmp */
        snprintf(name, sizeof(name), "%s", cmd + 6);
        len = strlen(name);
        if (len > 4 && strcmp(name + len - 4, ".jpg") == 0)
            strcpy(name + len - 4, ".bmp");
        usleep(still_delay * 1000);
        if (!stillframe_save_bmp(name)) {
            snprintf(reply, MSG_LEN, "CINSP: ERR STILL failed - Critical ENCODER failure. Please RESTART");
            return;
        }
        sequence_no++;
        snprintf(reply, MSG_LEN, "CINSP: STILL %s", cmd + 6);
    } else if (strcmp(cmd, "set saveRegBackup") == 0 || strcmp(cmd, "set loadRegBackup") == 0
               || strncmp(cmd, "preview ", 8) == 0 || strncmp(cmd, "signal udp ", 11) == 0) {
        snprintf(reply, MSG_LEN, "CINSP: %s ok", cmd);
    } else {
        snprintf(reply, MSG_LEN, "CINSP: ERR unknown command");
    }
}

int main(int argc, char **argv)
{
    struct sockaddr_in addr, from;
    socklen_t from_len;
    char cmd[MSG_LEN], reply[MSG_LEN];
    ssize_t n;
    int s;

    if (argc < 2) {
        fprintf(stderr, "usage: %s PORT [MEDIATYPE [STILLDELAY]]\n", argv[0]);
        return 2;
    }
    if (argc > 2)
        media_type = argv[2];
    if (argc > 3)
        still_delay = atoi(argv[3]);
    setvbuf(stdout, NULL, _IOLBF, 0);

    s = socket(AF_INET, SOCK_DGRAM, 0);
    memset(&addr, 0, sizeof(addr));
    addr.sin_family = AF_INET;
    addr.sin_port = htons((unsigned short)atoi(argv[1]));
    addr.sin_addr.s_addr = htonl(INADDR_LOOPBACK);
    if (s < 0 || bind(s, (struct sockaddr *)&addr, sizeof(addr)) != 0) {
        perror("dvr-standin");
        return 1;
    }
    printf("dvr-standin listening on 127.0.0.1:%s\n", argv[1]);
    for (;;) {
        from_len = sizeof(from);
        n = recvfrom(s, cmd, sizeof(cmd) - 1, 0, (struct sockaddr *)&from, &from_len);
        if (n < 0)
            continue;
        while (n > 0 && (cmd[n - 1] == '\r' || cmd[n - 1] == '\n' || cmd[n - 1] == '\0'))
            n--;
        cmd[n] = '\0';
        printf("%s\n", cmd);
        answer(cmd, reply);
        sendto(s, reply, strlen(reply), 0, (struct sockaddr *)&from, from_len);
    }
}
