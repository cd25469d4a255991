// Stand-in for the PortAudioSharp binding, which no registry serves: only the members the engine
// calls, calling the system PortAudio (libportaudio.so.2) through P/Invoke.

namespace PortAudioSharp;

/// <summary>
/// What PortAudio reports about one device. The lower-case public fields are the form the engine
/// reads them in.
/// </summary>
public sealed class DeviceInfo
{
    /// <summary>Never null: callers compare it without a null check.</summary>
    public string name = "";
    public int maxInputChannels;
    public int maxOutputChannels;
    public double defaultLowInputLatency;
    public double defaultLowOutputLatency;
    public double defaultSampleRate;
}
