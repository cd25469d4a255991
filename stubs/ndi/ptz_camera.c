/* Stand-in NDI PTZ camera (ndi-ptz-camera), linked against the stand-in NDI runtime: it sends a
 * moving test image as the NDI source named by its first argument (default "PTZ Camera"),
 * announces PTZ support through its connection metadata as NDI cameras do, and prints each PTZ
 * command it receives ("ptz <xml>"), one line each, until SIGINT or SIGTERM. */
#include "ndi_stub.h"

#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static volatile sig_atomic_t stop;
static void on_signal(int sig) { (void)sig; stop = 1; }

int main(int argc, char** argv)
{
    const char* name = argc > 1 ? argv[1] : "PTZ Camera";
    enum { W = 320, H = 180 };
    signal(SIGINT, on_signal);
    signal(SIGTERM, on_signal);
    if (!NDIlib_initialize()) return 1;
    NDIlib_send_create_t create = { name, NULL, true, false };
    NDIlib_send_instance_t send = NDIlib_send_create(&create);
    if (!send) { fprintf(stderr, "cannot create NDI sender '%s'\n", name); return 1; }
    char caps[] = "<ndi_capabilities ntk_ptz=\"true\" ntk_pan_tilt=\"true\" ntk_zoom=\"true\"/>";
    NDIlib_metadata_frame_t meta = { (int)strlen(caps), 0, caps };
    NDIlib_send_add_connection_metadata(send, &meta);
    printf("ready %s\n", name);
    fflush(stdout);

    static uint8_t bgra[W * H * 4];
    for (unsigned frame = 0; !stop; frame++) {
        for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++) {
                uint8_t* p = bgra + (y * W + x) * 4;
                int bar = ((x + (int)frame) % W) * 8 / W;
                p[0] = bar & 1 ? 255 : 0; p[1] = bar & 2 ? 255 : 0; p[2] = bar & 4 ? 255 : 0; p[3] = 255;
            }
        NDIlib_video_frame_v2_t v = { W, H, NDIlib_FourCC_type_BGRA, 30, 1, (float)W / H, 1,
            NDIlib_send_timecode_synthesize, bgra, W * 4, NULL, 0 };
        NDIlib_send_send_video_v2(send, &v);
        NDIlib_metadata_frame_t cmd;
        while (NDIlib_send_capture(send, &cmd, 33) == NDIlib_frame_type_metadata) {
            if (strstr(cmd.p_data, "<ntk_ptz")) {
                printf("ptz %s\n", cmd.p_data);
                fflush(stdout);
            }
            NDIlib_send_free_metadata(send, &cmd);
        }
    }
    NDIlib_send_destroy(send);
    NDIlib_destroy();
    return 0;
}
