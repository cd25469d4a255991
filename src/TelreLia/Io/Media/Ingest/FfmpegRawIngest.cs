using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// One ffmpeg child process that decodes an input (URL, file or SDP) into raw BGRA video frames of
/// exactly outputWidth×outputHeight and s16le 48 kHz stereo audio blocks, raised as events on
/// reader threads. Compile-only for now: completed by issue 4.
/// </summary>
public sealed class FfmpegRawIngest : IAsyncDisposable
{
    private const string Pending = "FfmpegRawIngest is not written yet (issue 4)";

    /// <summary>
    /// The order is fixed by AirPlayReceiveSource, which passes all ten positionally; the names of
    /// the last seven are fixed by the named arguments of FfmpegReceiveSource and CastReceiveSource.
    /// </summary>
    /// <param name="extraInputArgs">Whitespace-separated input options placed before <c>-i</c>.</param>
    /// <param name="allowAudioOnlyMedia">Media without a video stream runs audio-only instead of faulting.</param>
    public FfmpegRawIngest(
        string ffmpegPath,
        string input,
        ILogger logger,
        int outputWidth,
        int outputHeight,
        string? extraInputArgs,
        bool maintainAspectRatio,
        bool wantsVideo,
        bool wantsAudio,
        bool allowAudioOnlyMedia) =>
        throw new NotSupportedException(Pending);

    public event Action<IngestVideoFrame>? VideoReceived;
    public event Action<IngestAudioFrame>? AudioReceived;

    /// <summary>Raised once when the session ends abnormally (EOF, exit, stall).</summary>
    public event Action<string>? Faulted;

    /// <summary>Returns once ffmpeg is spawned, without waiting for a frame.</summary>
    public Task StartAsync(CancellationToken ct) => throw new NotSupportedException(Pending);

    /// <summary>Completes when ffmpeg exits; throws OperationCanceledException when cancelled.</summary>
    public Task WaitForExitAsync(CancellationToken ct) => throw new NotSupportedException(Pending);

    /// <summary>The tail of ffmpeg's stderr.</summary>
    public string LastErrorSummary() => throw new NotSupportedException(Pending);

    /// <summary>Nothing is held until issue 4, so there is nothing to release.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
