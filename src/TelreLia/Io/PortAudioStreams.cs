namespace TelreLia.Io;

/// <summary>Helpers around PortAudio streams shared by the local-audio source and sink.</summary>
public static class PortAudioStreams
{
    /// <summary>
    /// Stops and disposes a stream on error and shutdown paths. Null is allowed, because callers
    /// pass a stream that may never have been opened, and every failure is swallowed so that
    /// cleanup never throws over the error being handled.
    /// </summary>
    public static void SafeStopAndDispose(PortAudioSharp.Stream? stream)
    {
        if (stream is null)
            return;
        try
        {
            stream.Stop();
        }
        catch
        {
            // a stream that never started, or whose device vanished, still needs disposing
        }
        try
        {
            stream.Dispose();
        }
        catch
        {
            // nothing left to release
        }
    }
}
