// Stand-in for the PortAudioSharp binding, which no registry serves: only the members the engine
// calls. Declarations only for now; issue 7 makes them call libportaudio.so.2 through P/Invoke.

namespace PortAudioSharp;

/// <summary>An open PortAudio stream in callback mode.</summary>
public sealed class Stream : IDisposable
{
    private const string Pending = "The PortAudio binding is not written yet (issue 7)";

    /// <summary>Runs on PortAudio's audio thread for every buffer.</summary>
    public delegate StreamCallbackResult Callback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData);

    /// <summary>
    /// Opens a stream; a null direction is not opened. The parameter names are part of the
    /// surface, because the engine passes them by name.
    /// </summary>
    public Stream(
        StreamParameters? inParams,
        StreamParameters? outParams,
        double sampleRate,
        uint framesPerBuffer,
        StreamFlags streamFlags,
        Callback callback,
        object userData) =>
        throw new NotSupportedException(Pending);

    public void Start() => throw new NotSupportedException(Pending);

    public void Stop() => throw new NotSupportedException(Pending);

    /// <summary>Nothing is held until issue 7, so there is nothing to release.</summary>
    public void Dispose()
    {
    }
}
