/* Stand-in for the VFD-OSD video text overlay device and its SDK, vtxtsdk.dll:
 * neither can be had here. Built as libvtxtsdk.so, which Mono loads for
 * DllImport("vtxtsdk.dll"). It keeps the overlay's character screen and,
 * after every change, writes it to vtxt-COM<n>.txt in the working directory,
 * one line a row: that file is what the overlay shows. Only the functions
 * that PelnoVoVTXT calls are here. */
#include <stdio.h>
#include <string.h>

#define MAX_DEVICES    8
#define MAX_WIDTH      128
#define MAX_HEIGHT     64
#define DEFAULT_WIDTH  36
#define DEFAULT_HEIGHT 16

struct device {
    int in_use;
    int port;
    int width;
    int height;
    int cursor_x;
    int cursor_y;
    char screen[MAX_HEIGHT][MAX_WIDTH];
};

#pragma pack(push, 1)
struct vtxtsdk_status_t {
    char fw_master[128];
    char fw_slave[128];
    int nChannel;
    int videoSystem;
};

struct vtxtsdk_overlayStatus_t {
    int channel;
    int width;
    int height;
    int cursorX;
    int cursorY;
};
#pragma pack(pop)

static struct device devices[MAX_DEVICES + 1];

static struct device *get_device(int h)
{
    if (h < 1 || h > MAX_DEVICES || !devices[h].in_use)
        return NULL;
    return &devices[h];
}

static void show(struct device *d)
{
    char name[32];
    FILE *f;
    int y;

    snprintf(name, sizeof(name), "vtxt-COM%d.txt", d->port);
    f = fopen(name, "w");
    if (f == NULL)
        return;
    for (y = 0; y < d->height; y++)
        fprintf(f, "%.*s\n", d->width, d->screen[y]);
    fclose(f);
}

static void clear(struct device *d)
{
    memset(d->screen, ' ', sizeof(d->screen));
    d->cursor_x = 0;
    d->cursor_y = 0;
    show(d);
}

int vtxt_openNoQuery(int port, int ovl_width, int ovl_height)
{
    int h;
    for (h = 1; h <= MAX_DEVICES; h++) {
        if (!devices[h].in_use) {
            devices[h].in_use = 1;
            devices[h].port = port;
            devices[h].width = ovl_width > 0 && ovl_width <= MAX_WIDTH ? ovl_width : DEFAULT_WIDTH;
            devices[h].height = ovl_height > 0 && ovl_height <= MAX_HEIGHT ? ovl_height : DEFAULT_HEIGHT;
            clear(&devices[h]);
            return h;
        }
    }
    return 0;
}

/* The real device reports its errors to this window; this one has none to report. */
int vtxt_set_callback(int win_handle, int win_event)
{
    return 1;
}

int vtxt_get_status(int sdk_handle, struct vtxtsdk_status_t *status)
{
    struct device *d = get_device(sdk_handle);
    if (d == NULL)
        return 0;
    memset(status, 0, sizeof(*status));
    snprintf(status->fw_master, sizeof(status->fw_master), "VTXT-STANDIN-MASTER");
    snprintf(status->fw_slave, sizeof(status->fw_slave), "VTXT-STANDIN COM%d %dx%d", d->port, d->width, d->height);
    status->nChannel = 1;
    status->videoSystem = 0;
    return 1;
}

int vtxt_get_overlayStatus(int sdk_handle, int overlay_id, struct vtxtsdk_overlayStatus_t *status)
{
    struct device *d = get_device(sdk_handle);
    if (d == NULL)
        return 0;
    status->channel = 1;
    status->width = d->width;
    status->height = d->height;
    status->cursorX = d->cursor_x;
    status->cursorY = d->cursor_y;
    return 1;
}

int vtxt_raw_cls(int sdk_handle, int overlay_id)
{
    struct device *d = get_device(sdk_handle);
    if (d == NULL)
        return 0;
    clear(d);
    return 1;
}

int vtxt_cls(int sdk_handle, int overlay_id)
{
    return vtxt_raw_cls(sdk_handle, overlay_id);
}

int vtxt_raw_writeXY(int sdk_handle, int overlay_id, int cursor_x, int cursor_y, const char *msg)
{
    struct device *d = get_device(sdk_handle);
    int x = cursor_x;

    if (d == NULL || msg == NULL || cursor_x < 0 || cursor_x >= d->width || cursor_y < 0 || cursor_y >= d->height)
        return 0;
    for (; *msg != '\0' && x < d->width; msg++, x++)
        d->screen[cursor_y][x] = *msg;
    d->cursor_x = x;
    d->cursor_y = cursor_y;
    show(d);
    return 1;
}

int vtxt_close(int sdk_handle)
{
    struct device *d = get_device(sdk_handle);
    if (d == NULL)
        return 0;
    d->in_use = 0;
    return 1;
}

/* Each device is released by vtxt_close; the SDK holds nothing else. */
int vtxt_shutdown(void)
{
    return 1;
}
