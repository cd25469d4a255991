// Stand-in for the PortAudioSharp binding, which no registry serves: only the members the engine
// calls, calling the system PortAudio (libportaudio.so.2) through P/Invoke.

namespace PortAudioSharp;

/// <summary>Sample format of a stream's buffers; the values are those of portaudio.h.</summary>
public enum SampleFormat : uint
{
    Float32 = 0x00000001,
}

/// <summary>Flags for opening a stream; the values are those of portaudio.h.</summary>
[Flags]
public enum StreamFlags : uint
{
    /// <summary>No clipping of out-of-range samples.</summary>
    ClipOff = 0x00000001,
}

/// <summary>What a stream callback tells PortAudio to do next.</summary>
public enum StreamCallbackResult
{
    Continue = 0,
}

/// <summary>Status flags passed to a stream callback. The engine reads none of them.</summary>
[Flags]
public enum StreamCallbackFlags : uint
{
}

/// <summary>Timing passed to a stream callback by reference (PaStreamCallbackTimeInfo). The engine reads none of it.</summary>
public struct StreamCallbackTimeInfo
{
    public double inputBufferAdcTime;
    public double currentTime;
    public double outputBufferDacTime;
}
