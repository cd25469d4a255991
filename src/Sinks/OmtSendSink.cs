/*
 * Forwards composited video frames to an OMT video sender sized and timed from the sink
 * definition, and keeps the latest video and audio frame for inspection. OpenAsync builds and
 * opens the sender. If that fails, it stores the message in Error, leaves IsOpen false and drops
 * the sender, so the sink is left degraded instead of throwing. SubmitVideo sends only while open,
 * audio frames are only stored, and DisposeAsync releases the sender.
 */
using TelreLia.Io.Audio;
using TelreLia.Io.Media;
using TelreLia.Io.Media.Senders;
using TelreLia.MediaNode.Graph;
using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.Sinks;

/// <summary>Sends composited video through an OMT sender.</summary>
public sealed class OmtSendSink : IMediaSink
{
    readonly OmtBinaryProvider _provider;
    readonly ILogger _logger;
    readonly int _width;
    readonly int _height;
    readonly int _fps;
    OmtVideoSender? _sender;

    public OmtSendSink(
        SinkDefinition def,
        OmtBinaryProvider provider,
        ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        SourceName = string.IsNullOrWhiteSpace(def.Name) ? Label : def.Name;
        _provider = provider;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        // Width and height are floored at 1, so a zero or negative size in the definition still
        // yields a valid sender size.
        _width = Math.Max(1, def.Width);
        _height = Math.Max(1, def.Height);
        // A frame rate of zero or less falls back to 30, then the result is clamped to 1..120; for
        // example 0 gives 30, 240 gives 120 and 60 stays 60.
        _fps = Math.Clamp(def.Fps <= 0 ? 30 : def.Fps, 1, 120);
    }

    public string Id { get; }
    public string Kind => "omt";
    public string Label { get; }
    public string SourceName { get; }
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }
    public VideoFrame? LastVideo { get; private set; }
    public AudioFrame? LastAudio { get; private set; }

    public async Task OpenAsync(CancellationToken ct = default)
    {
        try
        {
            _sender = new OmtVideoSender(_provider, SourceName, _width, _height, _fps, _logger);
            await _sender.OpenAsync(ct).ConfigureAwait(false);
            IsOpen = true;
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            IsOpen = false;
            _logger.LogWarning(ex, "OMT sink '{Id}' degraded", Id);
            // The sender may have been constructed before its OpenAsync threw, so it is disposed
            // here and cleared, keeping SubmitVideo from using a half-opened sender.
            if (_sender != null)
            {
                await _sender.DisposeAsync().ConfigureAwait(false);
                _sender = null;
            }
        }
    }

    public void SubmitVideo(VideoFrame frame)
    {
        LastVideo = frame;
        // LastVideo is updated before this check, so the latest frame is still visible while the
        // sink is closed or degraded.
        if (_sender == null || !IsOpen)
            return;
        _sender.SendFrame(new CapturedFrame
        {
            Bgra = frame.Bgra,
            Width = frame.Width,
            Height = frame.Height,
            TimestampUtc = frame.TimestampUtc,
        });
    }

    public void SubmitAudio(AudioFrame frame) => LastAudio = frame;

    public async ValueTask DisposeAsync()
    {
        // IsOpen is cleared first so SubmitVideo stops forwarding before the sender is disposed.
        IsOpen = false;
        if (_sender != null)
        {
            await _sender.DisposeAsync().ConfigureAwait(false);
            _sender = null;
        }
    }
}
