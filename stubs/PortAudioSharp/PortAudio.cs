// Stand-in for the PortAudioSharp binding, which no registry serves: only the members the engine
// calls. Declarations only for now; issue 7 makes them call libportaudio.so.2 through P/Invoke.

namespace PortAudioSharp;

/// <summary>
/// PortAudio's library-wide calls. Initialize and Terminate are reference-counted by the library,
/// so each successful Initialize is matched by one Terminate.
/// </summary>
public static class PortAudio
{
    private const string Pending = "The PortAudio binding is not written yet (issue 7)";

    /// <summary>Starts a PortAudio session; throws when the library is missing or fails.</summary>
    public static void Initialize() => throw new NotSupportedException(Pending);

    /// <summary>Ends one PortAudio session; throws on error.</summary>
    public static void Terminate() => throw new NotSupportedException(Pending);

    /// <summary>Number of devices; negative on error.</summary>
    public static int DeviceCount => throw new NotSupportedException(Pending);

    /// <summary>Index of the default input device; -1 when there is none.</summary>
    public static int DefaultInputDevice => throw new NotSupportedException(Pending);

    /// <summary>Index of the default output device; -1 when there is none.</summary>
    public static int DefaultOutputDevice => throw new NotSupportedException(Pending);

    /// <summary>Describes the device at <paramref name="device"/>; throws for an invalid index.</summary>
    public static DeviceInfo GetDeviceInfo(int device) => throw new NotSupportedException(Pending);
}
