using System.Net.Http.Json;
using TelreLia.Io.Media.Ingest;
using TelreLia.MediaNode.Cast;
using TelreLia.MediaNode.Graph;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Sources;

/// <summary>
/// Google Cast receiver. Advertises over mDNS and accepts senders (Chrome tab, Android media
/// router, Nest Hub, Shaka...). When a sender issues LOAD with a media URL, ingests it with the
/// bundled FFmpeg and surfaces BGRA video + interleaved audio into the compose graph.
///
/// Cast media is almost always HLS/DASH/MP4, which the bundled FFmpeg decodes natively.
/// </summary>
public sealed class CastReceiveSource : IMediaSource
{
    private readonly SourceDefinition _def;
    private readonly string _ffmpegPath;
    private readonly ILogger _logger;

    /// <summary>
    /// Host and ingest are replaced or nulled outside _gate; the ingest by the LOAD and STOP work,
    /// which runs on worker threads one item at a time, in the order the events arrived.
    /// </summary>
    private CastReceiverHost? _host;
    private FfmpegRawIngest? _ingest;
    private Task _ingestWork = Task.CompletedTask;
    private VideoFrame? _video;
    private AudioFrame? _audio;
    private readonly object _gate = new();

    public CastReceiveSource(SourceDefinition def, string ffmpegPath, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        _def = def;
        _ffmpegPath = ffmpegPath;
        _logger = logger ?? NullLogger.Instance;
        Id = def.Id;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        // Name order: Name, then Label, then a fixed default.
        ReceiverName = string.IsNullOrWhiteSpace(def.Name)
            ? (string.IsNullOrWhiteSpace(def.Label) ? "ObneNorNode" : def.Label)
            : def.Name;
    }

    public string Id { get; }
    public string Kind => "cast";
    public string Label { get; }
    public string ReceiverName { get; }

    public bool HasVideo { get; private set; }
    public bool HasAudio => true;
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }

    /// <summary>Port the Cast receiver is advertising on, once started.</summary>
    internal int AdvertisedPort => _host?.CastPort ?? 0;

    /// <summary>
    /// A failure to advertise leaves the source closed with Error set instead of throwing; partial
    /// setup is torn down.
    /// </summary>
    public async Task OpenAsync(CancellationToken ct = default)
    {
        try
        {
            _host = new CastReceiverHost(ReceiverName, _logger);
            _host.MediaLoaded += OnMediaLoaded;
            _host.MediaStopped += OnMediaStopped;
            await _host.StartAsync(ct).ConfigureAwait(false);
            IsOpen = true;
            // Advertising still succeeds without FFmpeg, but LOAD cannot be turned into frames, so
            // Error says so while IsOpen stays true.
            Error = string.IsNullOrWhiteSpace(_ffmpegPath)
                ? "Cast receiver is advertised; FFmpeg is required to ingest loaded media into tiles"
                : null;
            _logger.LogInformation("Cast receive '{Id}' advertised as '{Name}'", Id, ReceiverName);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            IsOpen = false;
            _logger.LogWarning(ex, "Cast receive '{Id}' degraded", Id);
            await TeardownAsync().ConfigureAwait(false);
        }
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
        await TeardownAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Runs on a worker so the Cast host's event thread is not held up by FFmpeg startup; it is
    /// queued after earlier LOAD and STOP work, so two ingests never start side by side.
    /// </summary>
    private void OnMediaLoaded(CastMediaLoad load)
    {
        lock (_gate)
            _ingestWork = _ingestWork.ContinueWith(_ => IngestAsync(load), TaskScheduler.Default).Unwrap();
    }

    /// <summary>
    /// Stopping FFmpeg runs in the background, queued like a LOAD so it stops only the media loaded
    /// before it, while cached frames are cleared at once so tiles go empty right away.
    /// </summary>
    private void OnMediaStopped()
    {
        lock (_gate)
        {
            _ingestWork = _ingestWork.ContinueWith(_ => StopIngestAsync(), TaskScheduler.Default).Unwrap();
            _video = null;
            _audio = null;
        }
        HasVideo = false;
    }

    private async Task IngestAsync(CastMediaLoad load)
    {
        // Any previous LOAD's ingest is stopped first so only one FFmpeg process feeds this
        // source.
        await StopIngestAsync().ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(_ffmpegPath))
        {
            Error = "FFmpeg not found — Cast LOAD received but media cannot be decoded";
            return;
        }

        try
        {
            // Limits FFmpeg to network protocols a Cast URL needs, so the sender's URL cannot open
            // local files or other protocols.
            var extra = "-protocol_whitelist http,https,tcp,tls,crypto";
            if (load.ContentId.StartsWith("https:", StringComparison.OrdinalIgnoreCase))
                extra += " -tls_verify 1";
            // When the content type looks audio-only, video is not requested; audio-only media is
            // then allowed only if video was wanted.
            var wantsVideo = GuessVideo(load.ContentType);
            // Output size is clamped to at least 160x90.
            _ingest = new FfmpegRawIngest(
                _ffmpegPath,
                load.ContentId,
                _logger,
                outputWidth: Math.Max(160, _def.Width),
                outputHeight: Math.Max(90, _def.Height),
                extraInputArgs: extra,
                maintainAspectRatio: _def.ScaleVideo,
                wantsVideo: wantsVideo,
                wantsAudio: true,
                allowAudioOnlyMedia: wantsVideo);
            _ingest.VideoReceived += OnVideo;
            _ingest.AudioReceived += OnAudio;
            // Faults are only reported through Error; no restart happens here, unlike
            // FfmpegReceiveSource.
            _ingest.Faulted += msg => Error = msg;
            await _ingest.StartAsync(CancellationToken.None).ConfigureAwait(false);
            HasVideo = GuessVideo(load.ContentType);
            Error = null;
            _logger.LogInformation("Cast receive '{Id}' ingesting {Url}", Id, load.ContentId);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            _logger.LogWarning(ex, "Cast receive '{Id}' ingest failed", Id);
            await StopIngestAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Handlers are detached before disposal so late frames from the old process are not published.
    /// </summary>
    private async Task StopIngestAsync()
    {
        if (_ingest is null)
            return;
        _ingest.VideoReceived -= OnVideo;
        _ingest.AudioReceived -= OnAudio;
        await _ingest.DisposeAsync().ConfigureAwait(false);
        _ingest = null;
    }

    /// <summary>
    /// HasVideo is set from real frames too, so it becomes true even when GuessVideo said
    /// audio-only.
    /// </summary>
    private void OnVideo(IngestVideoFrame f)
    {
        HasVideo = true;
        var vf = new VideoFrame { Bgra = f.Bgra, Width = f.Width, Height = f.Height, TimestampUtc = DateTime.UtcNow };
        lock (_gate)
            _video = vf;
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

    private async Task TeardownAsync()
    {
        await StopIngestAsync().ConfigureAwait(false);
        if (_host is not null)
        {
            _host.MediaLoaded -= OnMediaLoaded;
            _host.MediaStopped -= OnMediaStopped;
            await _host.DisposeAsync().ConfigureAwait(false);
            _host = null;
        }
    }

    /// <summary>
    /// HLS playlists (mpegurl) and MPEG-TS (mp2t) count as video; e.g. "application/x-mpegURL"
    /// gives true.
    /// </summary>
    private static bool GuessVideo(string contentType)
        => contentType.StartsWith("video/", StringComparison.OrdinalIgnoreCase)
           || contentType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase)
           || contentType.Contains("mp2t", StringComparison.OrdinalIgnoreCase);
}
