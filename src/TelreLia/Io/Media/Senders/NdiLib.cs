/*
 * Loads one NDI runtime per library path, calls its initialise entry point, and resolves each C
 * function it uses into a readonly unmanaged function pointer, with sequential structs that mirror
 * the C layouts those functions read and write. Callers get an instance only from Load, which
 * serialises loading behind a lock and caches the result by path. They then call the pointer
 * fields directly with the handles the create functions return. A missing runtime, a missing
 * export or a refused CPU frees the native handle and throws, so nothing is cached after a failed
 * attempt.
 */
using System.Runtime.InteropServices;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// The NDI runtime's C API (<c>NDIlib_*</c>), loaded with <see cref="NativeLibrary"/> from the path
/// <see cref="NdiBinaryProvider"/> resolves. One instance per library path for the whole process,
/// because the runtime is initialised once and shared by discovery, receivers and senders.
/// Struct layouts follow the SDK's C headers (x64: natural alignment, C bool as one byte).
/// </summary>
internal sealed unsafe class NdiLib
{
    /// <summary>
    /// These must equal the C enum values, because the functions take and return them as plain int.
    /// </summary>
    public const int FrameNone = 0;
    public const int FrameVideo = 1;
    public const int FrameAudio = 2;
    public const int FrameError = 4;
    public const int ColorBgrxBgra = 0;
    public const int BandwidthLowest = 0;
    public const int BandwidthHighest = 100;
    public const int FormatProgressive = 1;
    /// <summary>
    /// Packs four ASCII characters with the first one in the lowest byte, so that the bytes in
    /// memory read B, G, R, A: 0x42 | 0x47&lt;&lt;8 | 0x52&lt;&lt;16 | 0x41&lt;&lt;24 = 0x41524742.
    /// </summary>
    public const uint FourCcBgra = 'B' | ('G' << 8) | ('R' << 16) | ('A' << 24);
    public const uint FourCcBgrx = 'B' | ('G' << 8) | ('R' << 16) | ('X' << 24);
    /// <summary>
    /// NdiVideoSender passes this as the Timecode of every video frame and audio block it sends.
    /// </summary>
    public const long TimecodeSynthesize = long.MaxValue;

    /// <summary>
    /// Keyed by the resolved path as an ordinal string, so each distinct path string gets its own
    /// instance.
    /// </summary>
    private static readonly Dictionary<string, NdiLib> Loaded = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards the lookup, load and insert together, so two threads cannot initialise the same path
    /// twice.
    /// </summary>
    private static readonly object LoadGate = new();

    /// <summary>
    /// Set only in the constructor. An nint argument is the opaque instance handle from the
    /// matching create call, and a byte result is a C bool where 0 means false.
    /// </summary>
    public readonly delegate* unmanaged[Cdecl]<FindCreate*, nint> FindCreateV2;
    public readonly delegate* unmanaged[Cdecl]<nint, void> FindDestroy;
    public readonly delegate* unmanaged[Cdecl]<nint, uint, byte> FindWaitForSources;
    public readonly delegate* unmanaged[Cdecl]<nint, uint*, Source*> FindGetCurrentSources;
    public readonly delegate* unmanaged[Cdecl]<RecvCreate*, nint> RecvCreateV3;
    public readonly delegate* unmanaged[Cdecl]<nint, void> RecvDestroy;
    public readonly delegate* unmanaged[Cdecl]<nint, VideoFrameV2*, AudioFrameV2*, void*, uint, int> RecvCaptureV2;
    public readonly delegate* unmanaged[Cdecl]<nint, VideoFrameV2*, void> RecvFreeVideoV2;
    public readonly delegate* unmanaged[Cdecl]<nint, AudioFrameV2*, void> RecvFreeAudioV2;
    public readonly delegate* unmanaged[Cdecl]<nint, RecvPerformance*, RecvPerformance*, void> RecvGetPerformance;
    public readonly delegate* unmanaged[Cdecl]<nint, RecvQueue*, void> RecvGetQueue;
    public readonly delegate* unmanaged[Cdecl]<nint, int> RecvGetNoConnections;
    public readonly delegate* unmanaged[Cdecl]<nint, byte> RecvPtzIsSupported;
    public readonly delegate* unmanaged[Cdecl]<nint, float, float, byte> RecvPtzPanTilt;
    public readonly delegate* unmanaged[Cdecl]<nint, float, float, byte> RecvPtzPanTiltSpeed;
    public readonly delegate* unmanaged[Cdecl]<nint, float, byte> RecvPtzZoom;
    public readonly delegate* unmanaged[Cdecl]<nint, float, byte> RecvPtzZoomSpeed;
    public readonly delegate* unmanaged[Cdecl]<SendCreate*, nint> SendCreateFn;
    public readonly delegate* unmanaged[Cdecl]<nint, void> SendDestroy;
    public readonly delegate* unmanaged[Cdecl]<nint, VideoFrameV2*, void> SendVideoV2;
    public readonly delegate* unmanaged[Cdecl]<nint, AudioInterleaved16s*, void> SendAudioInterleaved16s;

    /// <summary>
    /// Every export is resolved here, and one missing name makes Export throw. Load then frees the
    /// handle, so an instance never exists with unresolved pointers.
    /// </summary>
    private NdiLib(nint h)
    {
        FindCreateV2 = (delegate* unmanaged[Cdecl]<FindCreate*, nint>)Export(h, "NDIlib_find_create_v2");
        FindDestroy = (delegate* unmanaged[Cdecl]<nint, void>)Export(h, "NDIlib_find_destroy");
        FindWaitForSources = (delegate* unmanaged[Cdecl]<nint, uint, byte>)Export(h, "NDIlib_find_wait_for_sources");
        FindGetCurrentSources = (delegate* unmanaged[Cdecl]<nint, uint*, Source*>)Export(h, "NDIlib_find_get_current_sources");
        RecvCreateV3 = (delegate* unmanaged[Cdecl]<RecvCreate*, nint>)Export(h, "NDIlib_recv_create_v3");
        RecvDestroy = (delegate* unmanaged[Cdecl]<nint, void>)Export(h, "NDIlib_recv_destroy");
        RecvCaptureV2 = (delegate* unmanaged[Cdecl]<nint, VideoFrameV2*, AudioFrameV2*, void*, uint, int>)Export(h, "NDIlib_recv_capture_v2");
        RecvFreeVideoV2 = (delegate* unmanaged[Cdecl]<nint, VideoFrameV2*, void>)Export(h, "NDIlib_recv_free_video_v2");
        RecvFreeAudioV2 = (delegate* unmanaged[Cdecl]<nint, AudioFrameV2*, void>)Export(h, "NDIlib_recv_free_audio_v2");
        RecvGetPerformance = (delegate* unmanaged[Cdecl]<nint, RecvPerformance*, RecvPerformance*, void>)Export(h, "NDIlib_recv_get_performance");
        RecvGetQueue = (delegate* unmanaged[Cdecl]<nint, RecvQueue*, void>)Export(h, "NDIlib_recv_get_queue");
        RecvGetNoConnections = (delegate* unmanaged[Cdecl]<nint, int>)Export(h, "NDIlib_recv_get_no_connections");
        RecvPtzIsSupported = (delegate* unmanaged[Cdecl]<nint, byte>)Export(h, "NDIlib_recv_ptz_is_supported");
        RecvPtzPanTilt = (delegate* unmanaged[Cdecl]<nint, float, float, byte>)Export(h, "NDIlib_recv_ptz_pan_tilt");
        RecvPtzPanTiltSpeed = (delegate* unmanaged[Cdecl]<nint, float, float, byte>)Export(h, "NDIlib_recv_ptz_pan_tilt_speed");
        RecvPtzZoom = (delegate* unmanaged[Cdecl]<nint, float, byte>)Export(h, "NDIlib_recv_ptz_zoom");
        RecvPtzZoomSpeed = (delegate* unmanaged[Cdecl]<nint, float, byte>)Export(h, "NDIlib_recv_ptz_zoom_speed");
        SendCreateFn = (delegate* unmanaged[Cdecl]<SendCreate*, nint>)Export(h, "NDIlib_send_create");
        SendDestroy = (delegate* unmanaged[Cdecl]<nint, void>)Export(h, "NDIlib_send_destroy");
        SendVideoV2 = (delegate* unmanaged[Cdecl]<nint, VideoFrameV2*, void>)Export(h, "NDIlib_send_send_video_v2");
        SendAudioInterleaved16s = (delegate* unmanaged[Cdecl]<nint, AudioInterleaved16s*, void>)Export(h, "NDIlib_util_send_send_audio_interleaved_16s");
    }

    /// <summary>
    /// Loads and initialises the runtime the provider finds. Throws with the provider's missing
    /// message when there is none, and with the reason when it cannot be loaded or initialised.
    /// </summary>
    public static NdiLib Load(NdiBinaryProvider provider)
    {
        // The provider's file checks run outside the lock, and a missing runtime throws before the
        // lock is taken.
        var path = provider.ResolveLibraryPath() ?? throw new InvalidOperationException(NdiBinaryProvider.MissingMessage());
        lock (LoadGate)
        {
            // A repeat call for the same path returns the cached instance, without reloading or
            // re-initialising the runtime.
            if (Loaded.TryGetValue(path, out var lib))
                return lib;
            // If the library cannot be loaded at all, NativeLibrary.Load throws here, before the
            // try, so there is no handle to free.
            var handle = NativeLibrary.Load(path);
            try
            {
                // Initialise is called before any other export is resolved, so the remaining
                // functions are bound only for a runtime that accepted this CPU.
                var init = (delegate* unmanaged[Cdecl]<byte>)Export(handle, "NDIlib_initialize");
                // NDIlib_initialize is false when the CPU is not supported by the runtime.
                if (init() == 0)
                    throw new InvalidOperationException($"The NDI runtime at {path} does not support this CPU.");
                lib = new NdiLib(handle);
            }
            catch
            {
                // Freeing on every failure leaves no stray native handle. Because the path is not
                // cached, the next Load retries from the start.
                NativeLibrary.Free(handle);
                throw;
            }

            // The instance is cached only after initialisation and the binding of all exports have
            // succeeded.
            Loaded[path] = lib;
            return lib;
        }
    }

    /// <summary>
    /// TryGetExport reports a missing symbol by returning false, which becomes an exception that
    /// names the symbol.
    /// </summary>
    private static nint Export(nint handle, string name) =>
        NativeLibrary.TryGetExport(handle, name, out var p)
            ? p
            : throw new InvalidOperationException($"The NDI runtime does not export {name}; NDI 5 or later is required.");

    /// <summary>Copies a NUL-terminated UTF-8 string into unmanaged memory; free with <see cref="Marshal.FreeCoTaskMem"/>.</summary>
    public static nint Utf8(string s) => Marshal.StringToCoTaskMemUTF8(s);

    /// <summary>
    /// Field order and types must match the C struct, because the runtime reads it by offset. Both
    /// fields are pointers to NUL-terminated UTF-8 strings of the kind Utf8 produces.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Source
    {
        public nint NdiName;
        public nint UrlAddress;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FindCreate
    {
        /// <summary>
        /// The one-byte C bool is followed by 7 bytes of padding on x64, so Groups sits at offset
        /// 8, ExtraIps at 16, and the size is 24.
        /// </summary>
        public byte ShowLocalSources;
        public nint Groups;
        public nint ExtraIps;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RecvCreate
    {
        /// <summary>
        /// The embedded Source takes 16 bytes. ColorFormat follows at 16, Bandwidth at 20 and
        /// AllowVideoFields at 24, and then padding puts RecvName at 32, giving a size of 40.
        /// </summary>
        public Source SourceToConnectTo;
        public int ColorFormat;
        public int Bandwidth;
        public byte AllowVideoFields;
        public nint RecvName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SendCreate
    {
        public nint NdiName;
        public nint Groups;
        public byte ClockVideo;
        public byte ClockAudio;
    }

    /// <summary>
    /// On x64, padding after FrameFormatType puts Timecode at 32, Data at 40 and LineStrideInBytes
    /// at 48. More padding puts Metadata at 56 and Timestamp at 64, for a size of 72.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VideoFrameV2
    {
        public int XRes;
        public int YRes;
        public uint FourCC;
        public int FrameRateN;
        public int FrameRateD;
        public float PictureAspectRatio;
        public int FrameFormatType;
        public long Timecode;
        /// <summary>
        /// Points into managed memory only while the caller keeps it pinned, as NdiVideoSender does
        /// with fixed for the length of the send call.
        /// </summary>
        public byte* Data;
        public int LineStrideInBytes;
        public nint Metadata;
        public long Timestamp;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AudioFrameV2
    {
        public int SampleRate;
        public int NoChannels;
        public int NoSamples;
        public long Timecode;
        /// <summary>
        /// Points at float samples laid out one channel after another, ChannelStrideInBytes apart.
        /// </summary>
        public float* Data;
        public int ChannelStrideInBytes;
        public nint Metadata;
        public long Timestamp;
    }

    /// <summary>
    /// NoSamples counts samples per channel: NdiVideoSender passes pcm.Length / channels, so 1600
    /// stereo shorts give 800. The offsets are Timecode at 16, ReferenceLevel at 24 and Data at 32.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AudioInterleaved16s
    {
        public int SampleRate;
        public int NoChannels;
        public int NoSamples;
        public long Timecode;
        public int ReferenceLevel;
        public short* Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RecvPerformance
    {
        /// <summary>
        /// RecvGetPerformance fills two of these structs, one through each pointer argument.
        /// </summary>
        public long VideoFrames;
        public long AudioFrames;
        public long MetadataFrames;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RecvQueue
    {
        /// <summary>
        /// These int counts describe one moment of the receive queue, unlike the running long
        /// totals in RecvPerformance.
        /// </summary>
        public int VideoFrames;
        public int AudioFrames;
        public int MetadataFrames;
    }
}
