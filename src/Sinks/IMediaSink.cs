namespace TelreLia.MediaNode.Sinks;

/// <summary>
/// A media output: accepts video and audio frames and delivers them to whatever the concrete
/// sink implements. SubmitVideo/SubmitAudio may drop frames if the sink can't keep up — they
/// must never block the caller.
/// </summary>
public interface IMediaSink : IAsyncDisposable
{
    string Id { get; }

    /// <summary>Which output technology this sink implements — one of the <see cref="SinkKinds"/> constants.</summary>
    string Kind { get; }

    /// <summary>Human-readable label for the UI.</summary>
    string Label { get; }

    bool IsOpen { get; }

    /// <summary>Last open/pump failure, null when healthy.</summary>
    string Error { get; }

    /// <summary>Most recent video frame submitted, or null if none.</summary>
    VideoFrame LastVideo { get; }

    /// <summary>Most recent audio frame submitted, or null if none.</summary>
    AudioFrame LastAudio { get; }

    /// <summary>
    /// An open failure is recorded in Error; IsOpen tells whether frames can be delivered.
    /// </summary>
    Task OpenAsync(CancellationToken ct = default);

    /// <summary>
    /// Must return promptly. A sink that falls behind drops the frame rather than blocking, yet it
    /// still becomes LastVideo.
    /// </summary>
    void SubmitVideo(VideoFrame frame);

    void SubmitAudio(AudioFrame frame);
}
