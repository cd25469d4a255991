/*
 * Turns a stream URL into a compose tile by running one FFmpeg ingest at a time under a background
 * supervisor loop. OpenAsync checks the FFmpeg path and URL, rewrites the URL with SRT mode and
 * credentials, and starts the supervisor once. The loop starts an ingest, waits for its session to
 * end, disposes it and retries after a backoff delay until the lifetime token is cancelled. Ingest
 * callbacks replace the cached latest video and audio frames under _gate, and polls return those
 * cached frames. DisposeAsync cancels the loop, waits briefly for it, then disposes any remaining
 * ingest.
 */
using TelreLia.Io.Media.Ingest;
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.ShowServer;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Sources;

/// <summary>
/// Receives an external stream (SRT, RTSP, RTMP, or any URL ffmpeg accepts) as a compose-graph tile.
/// Backed by <see cref="FfmpegRawIngest"/> — one long-lived FFmpeg process with watchdog restart.
/// Auto-restarts after remote drops (SRT listener, RTMP teardown).
/// </summary>
public sealed class FfmpegReceiveSource : IMediaSource
{
    private readonly SourceDefinition _def;
    private readonly string _ffmpegPath;
    private readonly ILogger _logger;

    private FfmpegRawIngest? _ingest;
    private VideoFrame? _video;
    private AudioFrame? _audio;
    /// <summary>
    /// Set by the first successful OpenAsync only, so repeated opens do not start a second loop.
    /// </summary>
    private Task? _supervise;
    /// <summary>
    /// Guards the cached frames and the hand-off of _ingest during disposal.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Cancelled only by DisposeAsync; its token ends the supervisor loop, the reconnect delays and
    /// any ingest start in progress.
    /// </summary>
    private readonly CancellationTokenSource _life = new();

    public FfmpegReceiveSource(SourceDefinition def, string ffmpegPath, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        _def = def;
        Id = def.Id;
        Kind = NormalizeKind(def.Kind);
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        Url = def.Url ?? "";
        _ffmpegPath = ffmpegPath;
        _logger = logger ?? NullLogger.Instance;
    }

    public string Id { get; }
    public string Kind { get; }
    public string Label { get; }
    /// <summary>
    /// Holds the raw configured URL until OpenAsync passes its checks, then the prepared URL that
    /// each new ingest uses.
    /// </summary>
    public string Url { get; private set; }

    /// <summary>
    /// Audio and video flags come from frames received in the current session, not from the
    /// stream's declared contents; each session starts with none.
    /// </summary>
    public bool HasVideo
    {
        get { lock (_gate) return _video is not null; }
    }

    public bool HasAudio
    {
        get { lock (_gate) return _audio is not null; }
    }

    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }

    public Task OpenAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_ffmpegPath))
        {
            Error = FfmpegBinaryProvider.MissingMessage();
            IsOpen = false;
            return Task.CompletedTask;
        }
        if (string.IsNullOrWhiteSpace(Url))
        {
            Error = "FFmpeg source requires url";
            IsOpen = false;
            return Task.CompletedTask;
        }

        // Rebuilt from the definition rather than from Url, so a second open does not add
        // credentials twice to an already prepared URL.
        Url = ResolveIngestUrl(_def);

        if (_supervise is null)
            _supervise = Task.Run(() => SuperviseAsync(_life.Token));

        return Task.CompletedTask;
    }

    public bool TryGetVideo(out VideoFrame? frame)
    {
        lock (_gate)
        {
            frame = _video;
            return frame is not null;
        }
    }

    public bool TryGetAudio(out AudioFrame? frame)
    {
        lock (_gate)
        {
            frame = _audio;
            return frame is not null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        IsOpen = false;
        try
        {
            // Cancel throws once the source has been disposed, so a repeated DisposeAsync gets
            // past this point instead of failing.
            _life.Cancel();
        }
        catch
        {
            // ignore
        }
        if (_supervise is not null)
        {
            try
            {
                // Capped at three seconds; a timeout is ignored and the ingest is disposed below
                // regardless.
                await _supervise.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
            catch
            {
                // ignore
            }
        }

        await DisposeIngestAsync().ConfigureAwait(false);
        _life.Dispose();
    }

    internal static string NormalizeKind(string kind)
    {
        var k = kind.Trim().ToLowerInvariant();
        // For example " RTSP " becomes "rtsp" and "hls" becomes "ffmpeg"; Trim is called directly,
        // so kind must not be null.
        return k is "srt" or "rtsp" or "rtmp" or "ffmpeg" ? k : "ffmpeg";
    }

    /// <summary>Apply SRT mode and credentials before handing off to FFmpeg.</summary>
    internal static string ResolveIngestUrl(SourceDefinition def)
    {
        var prepared = PrepareUrl(def.Url ?? "", NormalizeKind(def.Kind), def.Listen);
        return StreamUrl.WithCredentials(prepared, def.Username, def.Password);
    }

    internal static string PrepareUrl(string url, string kind, bool listen)
    {
        url = url.Trim();
        // Applies when the kind is srt or when the URL itself is SRT, so an SRT URL under kind
        // "ffmpeg" still gets listener or caller mode.
        if (kind == "srt" || StreamUrl.IsSrt(url))
            return StreamUrl.WithSrtMode(url, listen ? "listener" : "caller");
        return url;
    }

    /// <summary>
    /// Returns null when not listening and for SRT or unknown schemes, "-listen 1" for rtmp URLs,
    /// and RTSP listen flags for rtsp URLs.
    /// </summary>
    internal static string? ListenArgs(string url, bool listen)
    {
        if (!listen)
            return null;
        if (StreamUrl.IsSrt(url))
            return null; // listen is in url query
        if (url.StartsWith("rtmp", StringComparison.OrdinalIgnoreCase))
            return "-listen 1";
        // -timeout is ffmpeg's socket I/O timeout in microseconds, not a wait for the publisher: that
        // wait (-listen_timeout) is unbounded by default.
        if (url.StartsWith("rtsp", StringComparison.OrdinalIgnoreCase))
            return "-rtsp_flags listen -timeout 10000000";
        return null;
    }

    private async Task SuperviseAsync(CancellationToken ct)
    {
        // Backoff step for ShowServerReconnect.Delay. It is reset after each successful start and
        // keeps growing across consecutive failed starts.
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await StartIngestAsync(ct).ConfigureAwait(false);
                attempt = 0;
                IsOpen = true;
                Error = null;

                // Completed by the Faulted handler; RunContinuationsAsynchronously keeps the
                // session wait from resuming on the thread that raised the fault.
                var dropped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // Read back from the field because StartIngestAsync stores the new ingest there
                // instead of returning it.
                var ingest = _ingest;
                if (ingest is null)
                    throw new InvalidOperationException("FFmpeg ingest failed to start");
                void OnFault(string msg)
                {
                    // A fault message that is already reconnect copy is kept; any other message is
                    // replaced by the generic reconnecting text.
                    Error = ShowServerReconnect.IsReconnectCopy(msg) ? msg : "FFmpeg reconnecting…";
                    dropped.TrySetResult();
                }
                ingest.Faulted += OnFault;
                try
                {
                    await WaitForIngestSessionAsync(ingest, dropped.Task, ct).ConfigureAwait(false);
                    // Reaching here without cancellation means the session ended, so a restart
                    // follows; a fault already set Error, keeping its own reconnect message.
                    if (!ct.IsCancellationRequested && !dropped.Task.IsCompleted)
                        Error = "FFmpeg reconnecting…";
                }
                finally
                {
                    ingest.Faulted -= OnFault;
                    // Each session ends here, whether it dropped, exited, ran out of time waiting
                    // for frames or was cancelled.
                    await DisposeIngestAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation from DisposeAsync ends the loop; an OperationCanceledException
                // without it reaches the general catch and is retried.
                break;
            }
            catch (Exception ex)
            {
                Error = "FFmpeg reconnecting…";
                _logger.LogWarning(ex, "FFmpeg receive '{Id}' retry", Id);
                await DisposeIngestAsync().ConfigureAwait(false);
            }

            if (ct.IsCancellationRequested)
                return;
            try
            {
                await Task.Delay(ShowServerReconnect.Delay(attempt++), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Listen: runs until the publisher drops or FFmpeg exits.
    /// Caller: waits up to 20 s for the first frame, then until the stream drops or FFmpeg exits.
    /// </summary>
    private async Task WaitForIngestSessionAsync(FfmpegRawIngest ingest, Task dropped, CancellationToken ct)
    {
        var ingestExit = ingest.WaitForExitAsync(ct);

        // With listen set there is no first-frame deadline; only a fault or FFmpeg exiting ends
        // the wait for a publisher.
        if (_def.Listen)
        {
            await Task.WhenAny(dropped, ingestExit).ConfigureAwait(false);
            return;
        }

        // Polls every 100 ms. If 20 s pass with neither frame type cached, the method returns and
        // the supervisor restarts after its backoff delay.
        var openDeadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (!ct.IsCancellationRequested && !dropped.IsCompleted && !ingestExit.IsCompleted)
        {
            // These flags read the cached frames, which StartIngestAsync cleared, so they turn
            // true only on a frame from this session.
            if (HasVideo || HasAudio)
            {
                await Task.WhenAny(dropped, ingestExit).ConfigureAwait(false);
                return;
            }
            if (DateTime.UtcNow >= openDeadline)
                return;
            // On dispose this throws OperationCanceledException, which the supervisor turns into a
            // loop exit.
            await Task.Delay(100, ct).ConfigureAwait(false);
        }
    }

    private async Task StartIngestAsync(CancellationToken ct)
    {
        await DisposeIngestAsync().ConfigureAwait(false);
        // A new session starts without the last one's frames, so the first-frame deadline applies
        // again and a dropped stream does not keep serving its frozen frame.
        lock (_gate)
        {
            _video = null;
            _audio = null;
        }

        var listenArgs = ListenArgs(Url, _def.Listen);
        // Output size is floored at 160x90; a definition with Width 0 and Height 0 ingests at
        // 160x90.
        var w = Math.Max(160, _def.Width);
        var h = Math.Max(90, _def.Height);
        var ingest = new FfmpegRawIngest(
            _ffmpegPath,
            Url,
            _logger,
            outputWidth: w,
            outputHeight: h,
            extraInputArgs: listenArgs,
            maintainAspectRatio: _def.ScaleVideo,
            wantsVideo: true,
            wantsAudio: true,
            allowAudioOnlyMedia: true);
        ingest.VideoReceived += OnVideo;
        ingest.AudioReceived += OnAudio;
        // Stored before StartAsync so that the supervisor can read it afterwards and
        // DisposeIngestAsync can release it if StartAsync throws.
        _ingest = ingest;
        await ingest.StartAsync(ct).ConfigureAwait(false);
    }

    private async Task DisposeIngestAsync()
    {
        FfmpegRawIngest? old;
        // The field is swapped out under the lock so only one caller obtains the old ingest and
        // disposes it.
        lock (_gate)
        {
            old = _ingest;
            _ingest = null;
        }
        if (old is null)
            return;
        // Handlers are detached first, so callbacks raised after this point no longer reach the
        // cached frames used by the next session.
        old.VideoReceived -= OnVideo;
        old.AudioReceived -= OnAudio;
        await old.DisposeAsync().ConfigureAwait(false);
    }

    private void OnVideo(IngestVideoFrame f)
    {
        var vf = new VideoFrame
        {
            Bgra = f.Bgra,
            Width = f.Width,
            Height = f.Height,
            TimestampUtc = DateTime.UtcNow,
        };
        lock (_gate)
        {
            _video = vf;
            // Only a video frame clears a reconnect message; audio frames do not, and other errors
            // stay in place.
            if (ShowServerReconnect.IsReconnectCopy(Error))
                Error = null;
        }
    }

    private void OnAudio(IngestAudioFrame f)
    {
        var af = new AudioFrame
        {
            Interleaved = PcmConvert.FromPcm16(f.Pcm16, f.Channels, f.SampleCount),
            Channels = Math.Max(1, f.Channels),
            SampleRate = f.SampleRate,
            TimestampUtc = DateTime.UtcNow,
        };
        lock (_gate)
            _audio = af;
    }
}
