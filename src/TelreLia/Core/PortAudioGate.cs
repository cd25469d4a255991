namespace TelreLia.Core;

/// <summary>
/// Process-wide lock around PortAudio. The library keeps one global session, so
/// Initialize/Terminate pairs and stream opens from device listing, sources and sinks must not
/// interleave.
/// </summary>
public static class PortAudioGate
{
    public static readonly Lock Lock = new();
}
