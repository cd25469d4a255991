/*
 * Publishes the composed graph through an FFmpeg process that is fed raw frames and PCM, sending
 * to the sink's URL. The constructor normalizes the kind. OpenAsync prepares the URL for that kind
 * and listen mode, then starts the publisher. Submitted frames go straight to the publisher while
 * it exists, and DisposeAsync releases it.
 */
using TelreLia.Io.Media.Ingest;
using TelreLia.Io.Media.Senders;
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Sources;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Sinks;

/// <summary>
/// Publish the composed graph to RTMP / SRT / UDP via ffmpeg raw rawvideo+PCM on stdin (mirror/encoder).
/// </summary>
public sealed class FfmpegSendSink : IMediaSink
{
    private readonly SinkDefinition _def;
    private readonly string? _ffmpegPath;
    private readonly ILogger _logger;
    private FfmpegRawPublish? _publish;

    public FfmpegSendSink(SinkDefinition def, string? ffmpegPath, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        _def = def;
        Id = def.Id;
        // Kind goes through the same normalization the receive source uses, and on open it is
        // passed with Listen to PrepareUrl.
        Kind = FfmpegReceiveSource.NormalizeKind(def.Kind);
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label!;
        // A null url becomes empty, which OpenAsync rejects with an Error.
        Url = def.Url ?? "";
        _ffmpegPath = ffmpegPath;
        _logger = logger ?? NullLogger.Instance;
    }

    public string Id { get; }
    public string Kind { get; }
    public string Label { get; }
    public string Url { get; private set; }

    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }
    public VideoFrame? LastVideo { get; private set; }
    public AudioFrame? LastAudio { get; private set; }

    public async Task OpenAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_ffmpegPath))
        {
            Error = FfmpegBinaryProvider.MissingMessage();
            IsOpen = false;
            return;
        }

        if (string.IsNullOrWhiteSpace(Url))
        {
            Error = "FFmpeg sink requires url";
            IsOpen = false;
            return;
        }

        // Url is replaced by its prepared form, so after open it shows the address actually
        // published to.
        Url = FfmpegReceiveSource.PrepareUrl(Url, Kind, _def.Listen);
        // Frame size has floors of 160×90, and fps is clamped to 1..120 with 30 for zero or less;
        // audio is carried only when Channels is above zero.
        int w = Math.Max(160, _def.Width);
        int h = Math.Max(90, _def.Height);
        int fps = Math.Clamp(_def.Fps <= 0 ? 30 : _def.Fps, 1, 120);
        bool audio = _def.Channels > 0;

        try
        {
            // A publish kept from an earlier open (started, not connected) is released first.
            if (_publish is not null)
                await _publish.DisposeAsync().ConfigureAwait(false);
            _publish = new FfmpegRawPublish(_ffmpegPath, Url, _logger, w, h, fps, audio);
            await _publish.StartAsync(ct).ConfigureAwait(false);
            // A start that returns without connecting leaves the publisher in place with IsOpen
            // false and its last error summary as Error, which is why the next open disposes it
            // first.
            IsOpen = _publish.IsConnected;
            Error = IsOpen ? null : _publish.LastErrorSummary();
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            IsOpen = false;
            _logger.LogWarning(ex, "FFmpeg publish '{Id}' degraded", Id);
            // After an exception the publisher is released and set to null, so later submits do
            // nothing.
            if (_publish is not null)
            {
                await _publish.DisposeAsync().ConfigureAwait(false);
                _publish = null;
            }
        }
    }

    public void SubmitVideo(VideoFrame frame)
    {
        LastVideo = frame;
        _publish?.SendVideo(frame.Bgra);
    }

    public void SubmitAudio(AudioFrame frame)
    {
        LastAudio = frame;
        if (_publish is null)
        {
            return;
        }

        // Each packet is converted from float to 16-bit PCM bytes before it is written.
        byte[] pcm = PcmConvert.ToPcm16Bytes(frame.Interleaved);
        _publish.SendAudio(pcm);
    }

    public async ValueTask DisposeAsync()
    {
        IsOpen = false;
        if (_publish is not null)
        {
            await _publish.DisposeAsync().ConfigureAwait(false);
            _publish = null;
        }
    }
}
