namespace TelreLia.MediaNode.Sources;

/// <summary>
/// A media input: exposes the latest frames via TryGetVideo/TryGetAudio.
/// </summary>
public interface IMediaSource : IAsyncDisposable
{
    string Id { get; }

    /// <summary>Source type identifier.</summary>
    string Kind { get; }

    /// <summary>Human-readable label for the UI.</summary>
    string Label { get; }

    /// <summary>True when this source feeds a video track.</summary>
    bool HasVideo { get; }

    /// <summary>True when this source feeds an audio track.</summary>
    bool HasAudio { get; }

    /// <summary>
    /// TryGetVideo and TryGetAudio return false when no frame is ready, so callers poll rather than
    /// wait.
    /// </summary>
    bool IsOpen { get; }

    /// <summary>Last open/pump failure, null when healthy.</summary>
    string Error { get; }

    /// <summary>Gets the latest video frame into <paramref name="frame"/> if one is available.</summary>
    bool TryGetVideo(out VideoFrame frame);

    /// <summary>Gets the latest audio frame into <paramref name="frame"/> if one is available.</summary>
    bool TryGetAudio(out AudioFrame frame);

    /// <summary>
    /// An open failure is recorded in Error; HasVideo and HasAudio say which Try calls can ever
    /// succeed.
    /// </summary>
    Task OpenAsync(CancellationToken ct = default);
}
