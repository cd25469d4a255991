/*
 * Produces synthetic video on demand with no connection state: it is always open, never reports an
 * error and has no audio. Each video read renders a fresh frame from one shared generator.
 */
using TelreLia.Core.Media.TestPatterns;
using TelreLia.MediaNode.Graph;

namespace TelreLia.MediaNode.Sources;

/// <summary>Test-pattern endpoint. A new frame is generated on every video read.</summary>
public sealed class TestPatternSource : IMediaSource
{
    private readonly VideoTestPatternGenerator _generator;
    private readonly object _gate = new();

    public TestPatternSource(SourceDefinition def)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Kind = "test-pattern";
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        var generatorId = string.IsNullOrWhiteSpace(def.GeneratorId) ? def.Id : def.GeneratorId!;
        var kind = ParseKind(def.PatternKind);
        // Width and height are never below the stamp dimensions, so smaller or zero configured
        // sizes are raised to them.
        _generator = new VideoTestPatternGenerator(generatorId, Math.Max(VideoFrameIdentity.StampWidth, def.Width), Math.Max(VideoFrameIdentity.StampHeight, def.Height), kind);
        // Zero or negative Fps becomes 30, and the result is then clamped to 1–120, so a value of
        // 240 yields 120.
        Fps = Math.Clamp(def.Fps <= 0 ? 30 : def.Fps, 1, 120);
    }

    public string Id { get; }
    public string Kind { get; }
    public string Label { get; }
    public int Fps { get; }
    public bool HasVideo => true;
    public bool HasAudio => false;
    public bool IsOpen => true;
    public string? Error => null;

    public Task OpenAsync(CancellationToken ct = default) => Task.CompletedTask;

    public bool TryGetVideo(out VideoFrame? frame)
    {
        // The lock serializes concurrent readers on the shared generator, and one clock reading
        // serves as both the render time and the frame timestamp.
        lock (_gate)
        {
            var now = DateTime.UtcNow;
            var bgra = _generator.NextBgra(now);
            frame = new VideoFrame { Bgra = bgra, Width = _generator.Width, Height = _generator.Height, TimestampUtc = now };
            return true;
        }
    }

    public bool TryGetAudio(out AudioFrame? frame) { frame = null; return false; }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>
    /// Matching ignores case and surrounding spaces, so " ColorBars " selects ColorBars. Null or
    /// unrecognised names fall back to SmpteBars.
    /// </summary>
    private static VideoTestPatternKind ParseKind(string? kind) =>
        kind?.Trim().ToLowerInvariant() switch
        {
            "color-bars" or "colorbars" => VideoTestPatternKind.ColorBars,
            "frame-counter" or "framecounter" => VideoTestPatternKind.FrameCounter,
            _ => VideoTestPatternKind.SmpteBars
        };
}
