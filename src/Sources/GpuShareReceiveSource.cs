/*
 * Exposes frames published to an in-process named video bus as a video-only source: syphon on
 * macOS, and any other kind on Windows. OpenAsync only checks the platform, and each video poll
 * looks up the latest frame under ShareName while the source is open.
 */
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Share;

namespace TelreLia.MediaNode.Sources;

/// <summary>
/// Syphon (macOS) / Spout (Windows) inbound. Reads frames from the in-process bus under
/// <see cref="SourceDefinition.Name"/> (falling back to the label).
/// </summary>
public sealed class GpuShareReceiveSource : IMediaSource
{
    public GpuShareReceiveSource(SourceDefinition def, string kind)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Kind = kind;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        ShareName = string.IsNullOrWhiteSpace(def.Name) ? Label : def.Name;
        // Any kind other than "syphon" is treated as Spout and needs Windows; the check runs once
        // here and OpenAsync only reads the result.
        PlatformOk = kind == "syphon" ? OperatingSystem.IsMacOS() : OperatingSystem.IsWindows();
    }

    public string Id { get; }
    public string Kind { get; }
    public string Label { get; }
    public string ShareName { get; }
    public bool PlatformOk { get; }

    public bool HasVideo => true;
    public bool HasAudio => false;
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }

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

    public bool TryGetVideo(out VideoFrame? frame)
    {
        if (!IsOpen)
        {
            frame = null;
            return false;
        }
        // ShareName is Name, or Label when Name is blank, and Label itself falls back to Id.
        return NamedVideoBus.TryGet(ShareName, out frame);
    }

    public bool TryGetAudio(out AudioFrame? frame)
    {
        frame = null;
        return false;
    }

    public ValueTask DisposeAsync()
    {
        IsOpen = false;
        return ValueTask.CompletedTask;
    }
}
