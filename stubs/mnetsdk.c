/* Stand-in for the MediaNET SDK, mnetsdk.dll, which can't be had here. Built
 * as libmnetsdk.so, which Mono loads for DllImport("mnetsdk.dll"). PelnoVoDVR
 * only opens and closes its UDP handle with it, and sends its commands itself. */
#include <string.h>

#define MAX_HANDLES 16

static int handles_in_use[MAX_HANDLES + 1];

int mnapi_udp_openEx(const char *host_name, int port_no)
{
    int h;
    if (host_name == NULL || host_name[0] == '\0' || port_no <= 0)
        return 0;
    for (h = 1; h <= MAX_HANDLES; h++) {
        if (!handles_in_use[h]) {
            handles_in_use[h] = 1;
            return h;
        }
    }
    return 0;
}

int mnapi_udp_close(int h_sdk)
{
    if (h_sdk < 1 || h_sdk > MAX_HANDLES || !handles_in_use[h_sdk])
        return 0;
    handles_in_use[h_sdk] = 0;
    return 1;
}
