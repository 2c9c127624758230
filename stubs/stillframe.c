/* Shared by the stand-ins in stubs/: writes the blank video frame that a
 * stand-in encoder or DVR gives as its still, a 24-bit BMP. */
#include <stdio.h>
#include <string.h>
#include "stillframe.h"

#define FRAME_WIDTH  64
#define FRAME_HEIGHT 48

static void put_le(unsigned char *p, unsigned int v, int n)
{
    int i;
    for (i = 0; i < n; i++)
        p[i] = (unsigned char)(v >> (8 * i));
}

int stillframe_save_bmp(const char *path)
{
    unsigned char header[54];
    unsigned char row[FRAME_WIDTH * 3];
    unsigned int image_size = sizeof(row) * FRAME_HEIGHT;
    FILE *f;
    int y;

    memset(header, 0, sizeof(header));
    memset(row, 0, sizeof(row));
    header[0] = 'B';
    header[1] = 'M';
    put_le(header + 2, sizeof(header) + image_size, 4);   /* file size */
    put_le(header + 10, sizeof(header), 4);               /* pixel data offset */
    put_le(header + 14, 40, 4);                           /* info header size */
    put_le(header + 18, FRAME_WIDTH, 4);
    put_le(header + 22, FRAME_HEIGHT, 4);
    put_le(header + 26, 1, 2);                            /* planes */
    put_le(header + 28, 24, 2);                           /* bits per pixel */
    put_le(header + 34, image_size, 4);

    f = fopen(path, "wb");
    if (f == NULL)
        return 0;
    fwrite(header, 1, sizeof(header), f);
    for (y = 0; y < FRAME_HEIGHT; y++)
        fwrite(row, 1, sizeof(row), f);
    return fclose(f) == 0;
}
