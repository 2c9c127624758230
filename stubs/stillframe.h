/* Shared by the stand-ins in stubs/: writes the blank video frame that a
 * stand-in encoder or DVR gives as its still, a 24-bit BMP. */
#ifndef STILLFRAME_H
#define STILLFRAME_H

/* Writes a blank 64x48 frame as a BMP at path; 1 on success, 0 otherwise. */
int stillframe_save_bmp(const char *path);

#endif
