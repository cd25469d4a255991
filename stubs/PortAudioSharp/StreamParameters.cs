// Stand-in for the PortAudioSharp binding, which no registry serves: only the members the engine
// calls, calling the system PortAudio (libportaudio.so.2) through P/Invoke.

namespace PortAudioSharp;

/// <summary>One direction (input or output) of a stream to open.</summary>
public struct StreamParameters
{
    public int device;
    public int channelCount;
    public SampleFormat sampleFormat;

    /// <summary>Latency in seconds, usually the device's default low latency.</summary>
    public double suggestedLatency;
    public IntPtr hostApiSpecificStreamInfo;
}
