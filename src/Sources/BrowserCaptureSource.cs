/*
 * Presents a shared-memory frame ring as a video-only compose source. The constructor either
 * adopts a ring it is given or opens the ring file at the configured path, creating a three-slot
 * ring when the file does not exist. Each video poll reads the ring under a lock and passes a
 * remembered sequence number by ref so that the ring can advance it between reads.
 */
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Ipc;

namespace TelreLia.MediaNode.Sources;

/// <summary>
/// Shared-memory ring written by a browser host; the compose engine reads its frames like any other source.
/// </summary>
public sealed class BrowserCaptureSource : IMediaSource
{
    private readonly SharedMemoryFrameRing _ring;
    /// <summary>
    /// True only when the constructor opened or created the ring; a ring passed in stays with the
    /// caller, so DisposeAsync leaves it alone.
    /// </summary>
    private readonly bool _ownsRing;
    private ulong _lastSequence;
    private readonly object _gate = new();

    public BrowserCaptureSource(SourceDefinition def, SharedMemoryFrameRing? existingRing = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        var k = (def.Kind ?? "").Trim().ToLowerInvariant();
        // An empty or unrecognized kind falls back to "browser"; a recognized kind is kept trimmed
        // and lowercase.
        Kind = SourceKinds.IsBrowserCapture(k) ? k : "browser";
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        RingPath = existingRing?.Path ?? def.RingPath ?? "";

        if (existingRing is not null)
        {
            _ring = existingRing;
            _ownsRing = false;
            return;
        }

        if (string.IsNullOrWhiteSpace(def.RingPath))
            throw new InvalidOperationException($"Browser source '{def.Id}' requires ringPath");
        // Math.Max floors width, height and fps at 1, so a definition with Width 0 creates a ring
        // 1 pixel wide.
        _ring = File.Exists(def.RingPath)
            ? SharedMemoryFrameRing.Open(def.RingPath)
            : SharedMemoryFrameRing.Create(def.RingPath,
                Math.Max(1, def.Width), Math.Max(1, def.Height), Math.Max(1, def.Fps), ringSlots: 3);
        _ownsRing = true;
    }

    public string Id { get; }
    public string Kind { get; }
    public string Label { get; }
    public string RingPath { get; }

    public bool HasVideo => true;
    public bool HasAudio => false;
    public bool IsOpen => true;
    public string? Error => null;

    public Task OpenAsync(CancellationToken ct = default) => Task.CompletedTask;

    public bool TryGetVideo(out VideoFrame? frame)
    {
        lock (_gate)
            return _ring.TryRead(ref _lastSequence, out frame);
    }

    public bool TryGetAudio(out AudioFrame? frame)
    {
        frame = null;
        return false;
    }

    public ValueTask DisposeAsync()
    {
        if (_ownsRing)
            _ring.Dispose();
        return ValueTask.CompletedTask;
    }
}
