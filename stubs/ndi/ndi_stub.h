/* Stand-in for the NDI runtime's C API (libndi.so.6), which no registry serves: only the NDIlib_*
 * functions the engine and the stand-in PTZ camera call, with the struct layouts the engine's
 * binding (NdiLib.cs) uses. Senders and receivers meet over loopback TCP; discovery reads a
 * registry folder ($NDI_STUB_REGISTRY, default <tmp>/ndi-stub-registry). No multicast. */
#ifndef NDI_STUB_H
#define NDI_STUB_H

#include <stdbool.h>
#include <stdint.h>

#define NDI_STUB_API __attribute__((visibility("default")))

typedef void* NDIlib_find_instance_t;
typedef void* NDIlib_recv_instance_t;
typedef void* NDIlib_send_instance_t;

typedef enum {
    NDIlib_frame_type_none = 0,
    NDIlib_frame_type_video = 1,
    NDIlib_frame_type_audio = 2,
    NDIlib_frame_type_metadata = 3,
    NDIlib_frame_type_error = 4,
    NDIlib_frame_type_status_change = 100,
} NDIlib_frame_type_e;

#define NDI_STUB_FOURCC(a, b, c, d) ((uint32_t)(a) | ((uint32_t)(b) << 8) | ((uint32_t)(c) << 16) | ((uint32_t)(d) << 24))
#define NDIlib_FourCC_type_BGRA NDI_STUB_FOURCC('B', 'G', 'R', 'A')
#define NDIlib_send_timecode_synthesize INT64_MAX

typedef struct { const char* p_ndi_name; const char* p_url_address; } NDIlib_source_t;
typedef struct { bool show_local_sources; const char* p_groups; const char* p_extra_ips; } NDIlib_find_create_t;
typedef struct {
    NDIlib_source_t source_to_connect_to;
    int color_format;
    int bandwidth;
    bool allow_video_fields;
    const char* p_ndi_recv_name;
} NDIlib_recv_create_v3_t;
typedef struct { const char* p_ndi_name; const char* p_groups; bool clock_video; bool clock_audio; } NDIlib_send_create_t;

typedef struct {
    int xres, yres;
    uint32_t FourCC;
    int frame_rate_N, frame_rate_D;
    float picture_aspect_ratio;
    int frame_format_type;
    int64_t timecode;
    uint8_t* p_data;
    int line_stride_in_bytes;
    const char* p_metadata;
    int64_t timestamp;
} NDIlib_video_frame_v2_t;

typedef struct {
    int sample_rate, no_channels, no_samples;
    int64_t timecode;
    float* p_data;
    int channel_stride_in_bytes;
    const char* p_metadata;
    int64_t timestamp;
} NDIlib_audio_frame_v2_t;

typedef struct {
    int sample_rate, no_channels, no_samples;
    int64_t timecode;
    int reference_level;
    int16_t* p_data;
} NDIlib_audio_frame_interleaved_16s_t;

typedef struct { int length; int64_t timecode; char* p_data; } NDIlib_metadata_frame_t;
typedef struct { int64_t video_frames, audio_frames, metadata_frames; } NDIlib_recv_performance_t;
typedef struct { int video_frames, audio_frames, metadata_frames; } NDIlib_recv_queue_t;

NDI_STUB_API bool NDIlib_initialize(void);
NDI_STUB_API void NDIlib_destroy(void);

NDI_STUB_API NDIlib_find_instance_t NDIlib_find_create_v2(const NDIlib_find_create_t* p_create_settings);
NDI_STUB_API void NDIlib_find_destroy(NDIlib_find_instance_t p_instance);
NDI_STUB_API bool NDIlib_find_wait_for_sources(NDIlib_find_instance_t p_instance, uint32_t timeout_in_ms);
NDI_STUB_API const NDIlib_source_t* NDIlib_find_get_current_sources(NDIlib_find_instance_t p_instance, uint32_t* p_no_sources);

NDI_STUB_API NDIlib_recv_instance_t NDIlib_recv_create_v3(const NDIlib_recv_create_v3_t* p_create_settings);
NDI_STUB_API void NDIlib_recv_destroy(NDIlib_recv_instance_t p_instance);
NDI_STUB_API NDIlib_frame_type_e NDIlib_recv_capture_v2(NDIlib_recv_instance_t p_instance, NDIlib_video_frame_v2_t* p_video_data,
    NDIlib_audio_frame_v2_t* p_audio_data, NDIlib_metadata_frame_t* p_metadata, uint32_t timeout_in_ms);
NDI_STUB_API void NDIlib_recv_free_video_v2(NDIlib_recv_instance_t p_instance, const NDIlib_video_frame_v2_t* p_video_data);
NDI_STUB_API void NDIlib_recv_free_audio_v2(NDIlib_recv_instance_t p_instance, const NDIlib_audio_frame_v2_t* p_audio_data);
NDI_STUB_API void NDIlib_recv_get_performance(NDIlib_recv_instance_t p_instance, NDIlib_recv_performance_t* p_total, NDIlib_recv_performance_t* p_dropped);
NDI_STUB_API void NDIlib_recv_get_queue(NDIlib_recv_instance_t p_instance, NDIlib_recv_queue_t* p_total);
NDI_STUB_API int NDIlib_recv_get_no_connections(NDIlib_recv_instance_t p_instance);
NDI_STUB_API bool NDIlib_recv_ptz_is_supported(NDIlib_recv_instance_t p_instance);
NDI_STUB_API bool NDIlib_recv_ptz_pan_tilt(NDIlib_recv_instance_t p_instance, float pan_value, float tilt_value);
NDI_STUB_API bool NDIlib_recv_ptz_pan_tilt_speed(NDIlib_recv_instance_t p_instance, float pan_speed, float tilt_speed);
NDI_STUB_API bool NDIlib_recv_ptz_zoom(NDIlib_recv_instance_t p_instance, float zoom_value);
NDI_STUB_API bool NDIlib_recv_ptz_zoom_speed(NDIlib_recv_instance_t p_instance, float zoom_speed);

NDI_STUB_API NDIlib_send_instance_t NDIlib_send_create(const NDIlib_send_create_t* p_create_settings);
NDI_STUB_API void NDIlib_send_destroy(NDIlib_send_instance_t p_instance);
NDI_STUB_API void NDIlib_send_send_video_v2(NDIlib_send_instance_t p_instance, const NDIlib_video_frame_v2_t* p_video_data);
NDI_STUB_API void NDIlib_util_send_send_audio_interleaved_16s(NDIlib_send_instance_t p_instance, const NDIlib_audio_frame_interleaved_16s_t* p_audio_data);
NDI_STUB_API NDIlib_frame_type_e NDIlib_send_capture(NDIlib_send_instance_t p_instance, NDIlib_metadata_frame_t* p_metadata, uint32_t timeout_in_ms);
NDI_STUB_API void NDIlib_send_free_metadata(NDIlib_send_instance_t p_instance, const NDIlib_metadata_frame_t* p_metadata);
NDI_STUB_API void NDIlib_send_add_connection_metadata(NDIlib_send_instance_t p_instance, const NDIlib_metadata_frame_t* p_metadata);

#endif
