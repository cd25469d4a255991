using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// One ffmpeg child process fed raw BGRA video (and s16le 48 kHz stereo audio when asked) that
/// encodes and publishes to a URL. Compile-only for now: completed by issue 4.
/// </summary>
public sealed class FfmpegRawPublish : IAsyncDisposable
{
    private const string Pending = "FfmpegRawPublish is not written yet (issue 4)";

    public FfmpegRawPublish(string ffmpegPath, string url, ILogger logger, int width, int height, int fps, bool withAudio) =>
        throw new NotSupportedException(Pending);

    /// <summary>True while ffmpeg is connected to its inputs and has not exited.</summary>
    public bool IsConnected => throw new NotSupportedException(Pending);

    public Task StartAsync(CancellationToken ct) => throw new NotSupportedException(Pending);

    /// <summary>The tail of ffmpeg's stderr.</summary>
    public string? LastErrorSummary() => throw new NotSupportedException(Pending);

    /// <summary>One width×height BGRA frame; never blocks, and does nothing when not connected.</summary>
    public void SendVideo(ReadOnlySpan<byte> bgra) => throw new NotSupportedException(Pending);

    /// <summary>Interleaved s16le samples; never blocks, and does nothing when not connected.</summary>
    public void SendAudio(ReadOnlySpan<byte> pcm16le) => throw new NotSupportedException(Pending);

    /// <summary>Nothing is held until issue 4, so there is nothing to release.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
