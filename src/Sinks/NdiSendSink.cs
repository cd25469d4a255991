/*
 * Publishes composed video and audio as an NDI source through a sender opened with a fixed size
 * and frame rate. Video frames are copied into the sender's frame type, and audio is converted
 * from float to 16-bit samples. Both are dropped unless open succeeded.
 */
using TelreLia.Io.Media;
using TelreLia.Io.Media.Senders;
using TelreLia.MediaNode.Graph;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Sinks;

/// <summary>Publish composed graph output as an NDI source (<see cref="NdiVideoSender"/>).</summary>
public sealed class NdiSendSink : IMediaSink
{
    private readonly NdiBinaryProvider _provider;
    private readonly ILogger _logger;
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private NdiVideoSender? _sender;

    public NdiSendSink(SinkDefinition def, NdiBinaryProvider provider, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label!;
        // The source name falls back to the label, which falls back to the id.
        SourceName = string.IsNullOrWhiteSpace(def.Name) ? Label : def.Name!;
        _provider = provider;
        _logger = logger ?? NullLogger.Instance;
        // Size is at least 1×1, and fps is clamped to 1..120 with 30 for zero or less, so an Fps
        // of 240 becomes 120.
        _width = Math.Max(1, def.Width);
        _height = Math.Max(1, def.Height);
        _fps = Math.Clamp(def.Fps <= 0 ? 30 : def.Fps, 1, 120);
    }

    public string Id { get; }
    public string Kind => "ndi";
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
            _sender = new NdiVideoSender(_provider, SourceName, _width, _height, _fps, _logger);
            await _sender.OpenAsync(ct).ConfigureAwait(false);
            IsOpen = true;
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            IsOpen = false;
            _logger.LogWarning(ex, "NDI sink '{Id}' degraded", Id);
            // A sender that failed to open is disposed and cleared, so later submits see null and
            // do nothing.
            if (_sender is not null)
            {
                await _sender.DisposeAsync().ConfigureAwait(false);
                _sender = null;
            }
        }
    }

    public void SubmitVideo(VideoFrame frame)
    {
        LastVideo = frame;
        if (_sender is null || !IsOpen)
        {
            return;
        }

        // Only the BGRA array, size and timestamp are passed on; the sender's size was fixed at
        // open.
        _sender.SendFrame(new CapturedFrame
        {
            Bgra = frame.Bgra,
            Width = frame.Width,
            Height = frame.Height,
            TimestampUtc = frame.TimestampUtc,
        });
    }

    public void SubmitAudio(AudioFrame frame)
    {
        LastAudio = frame;
        if (_sender is null || !IsOpen)
        {
            return;
        }

        short[] pcm = ToPcm16(frame.Interleaved);
        // Channel count and sample rate come from each packet, not from the sink definition.
        _sender.SendAudio(pcm, frame.Channels, frame.SampleRate);
    }

    public async ValueTask DisposeAsync()
    {
        IsOpen = false;
        if (_sender is not null)
        {
            await _sender.DisposeAsync().ConfigureAwait(false);
            _sender = null;
        }
    }

    /// <summary>
    /// Clamps each sample to -1..1 and scales it by 32767, truncating toward zero: 0.5 gives 16383,
    /// 1.3 gives 32767 and -1.3 gives -32767.
    /// </summary>
    private static short[] ToPcm16(float[] interleaved)
    {
        var pcm = new short[interleaved.Length];
        for (int i = 0; i < interleaved.Length; i++)
        {
            float s = interleaved[i];
            if (s > 1f)
            {
                s = 1f;
            }
            else if (s < -1f)
            {
                s = -1f;
            }

            pcm[i] = (short)(s * 32767f);
        }

        return pcm;
    }
}
