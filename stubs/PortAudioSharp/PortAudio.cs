// Stand-in for the PortAudioSharp binding, which no registry serves: only the members the engine
// calls, calling the system PortAudio (libportaudio.so.2) through P/Invoke.

using System.Runtime.InteropServices;

namespace PortAudioSharp;

/// <summary>
/// PortAudio's library-wide calls. Initialize and Terminate are reference-counted by the library,
/// so each successful Initialize is matched by one Terminate.
/// </summary>
public static class PortAudio
{
    /// <summary>Starts a PortAudio session; throws when the library is missing or fails.</summary>
    public static void Initialize()
    {
        Native.EnsureResolver();
        Native.Check(Native.Pa_Initialize(), "Pa_Initialize");
    }

    /// <summary>Ends one PortAudio session; throws on error.</summary>
    public static void Terminate() => Native.Check(Native.Pa_Terminate(), "Pa_Terminate");

    /// <summary>Number of devices; negative on error.</summary>
    public static int DeviceCount => Native.Pa_GetDeviceCount();

    /// <summary>Index of the default input device; -1 when there is none.</summary>
    public static int DefaultInputDevice => Native.Pa_GetDefaultInputDevice();

    /// <summary>Index of the default output device; -1 when there is none.</summary>
    public static int DefaultOutputDevice => Native.Pa_GetDefaultOutputDevice();

    /// <summary>Describes the device at <paramref name="device"/>; throws for an invalid index.</summary>
    public static DeviceInfo GetDeviceInfo(int device)
    {
        var ptr = Native.Pa_GetDeviceInfo(device);
        if (ptr == IntPtr.Zero)
            throw new ArgumentOutOfRangeException(nameof(device), device, "No PortAudio device has this index");
        var raw = Marshal.PtrToStructure<Native.PaDeviceInfo>(ptr);
        return new DeviceInfo
        {
            name = Marshal.PtrToStringUTF8(raw.name) ?? "",
            maxInputChannels = raw.maxInputChannels,
            maxOutputChannels = raw.maxOutputChannels,
            defaultLowInputLatency = raw.defaultLowInputLatency,
            defaultLowOutputLatency = raw.defaultLowOutputLatency,
            defaultSampleRate = raw.defaultSampleRate,
        };
    }
}
