/*
 * Publishes composed video under a share name on an in-process named bus, but only when the
 * platform matches the kind. Audio is recorded and not forwarded.
 */
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Share;

namespace TelreLia.MediaNode.Sinks;

/// <summary>
/// Publish composed video as a named in-process share (Syphon on macOS / Spout on Windows).
/// Subscribers pair via <see cref="NamedVideoBus"/> with a <c>syphon</c> or <c>spout</c> receive source.
/// </summary>
public sealed class GpuShareSendSink : IMediaSink
{
    public GpuShareSendSink(SinkDefinition def, string kind)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Kind = kind;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label!;
        // The share name falls back to the label, which itself falls back to the id.
        ShareName = string.IsNullOrWhiteSpace(def.Name) ? Label : def.Name!;
        // Only "syphon" is tied to macOS; any other kind string is checked against Windows.
        PlatformOk = kind == "syphon" ? OperatingSystem.IsMacOS() : OperatingSystem.IsWindows();
    }

    public string Id { get; }
    public string Kind { get; }
    public string Label { get; }
    public string ShareName { get; }
    public bool PlatformOk { get; }
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }
    public VideoFrame? LastVideo { get; private set; }
    public AudioFrame? LastAudio { get; private set; }

    public Task OpenAsync(CancellationToken ct = default)
    {
        if (!PlatformOk)
        {
            Error = Kind == "syphon" ? "Syphon is macOS-only" : "Spout is Windows-only";
            IsOpen = false;
            return Task.CompletedTask;
        }

        IsOpen = true;
        Error = null;
        return Task.CompletedTask;
    }

    public void SubmitVideo(VideoFrame frame)
    {
        LastVideo = frame;
        // Frames submitted before a successful open, or on the wrong platform, are recorded but
        // not published.
        if (!IsOpen)
        {
            return;
        }

        NamedVideoBus.Publish(ShareName, frame);
    }

    public void SubmitAudio(AudioFrame frame)
    {
        LastAudio = frame;
    }

    public ValueTask DisposeAsync()
    {
        IsOpen = false;
        // The share name is removed from the bus even if the sink never opened.
        NamedVideoBus.Remove(ShareName);
        return ValueTask.CompletedTask;
    }
}
