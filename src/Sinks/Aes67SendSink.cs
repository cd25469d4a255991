using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.Io.Audio.Aes67;
using TelreLia.MediaNode.Graph;
using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.Sinks;

/// <summary>
/// A graph output that emits the mixed bus as a native AES67 stream — raw RTP/L24 over UDP
/// multicast, not embedded in any framework wrapper — so an AES67 device on the link can ingest it.
///
/// Continuous-stream model: the bus audio is chopped into fixed ~1 ms packets (48 frames at
/// 48 kHz) and each goes out back-to-back. There is deliberately no silence gap between packets.
/// </summary>
public sealed class Aes67SendSink : IMediaSink, IAsyncDisposable
{
    private readonly string _group;
    private readonly int _port;
    private readonly int _sampleRate;
    private readonly int _channels;
    private readonly byte _payloadType;
    private readonly uint _ssrc;
    private readonly object _gate = new();
    private readonly ILogger _logger;

    private UdpClient? _udp;
    private IPEndPoint? _destination;
    private ushort _sequence;
    private uint _rtpTimestamp;
    private float[] _tail = Array.Empty<float>();
    private int _tailChannels;

    public Aes67SendSink(SinkDefinition def, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label!;
        _group = string.IsNullOrWhiteSpace(def.MulticastAddress) ? "239.69.83.67" : def.MulticastAddress!;
        _port = def.Port > 0 ? def.Port : 5004;
        _sampleRate = def.SampleRate > 0 ? def.SampleRate : 48000;
        _channels = def.Channels > 0 ? def.Channels : 2;
        _payloadType = 96;
        // The SSRC comes from the low 32 bits of the current tick count, so each construction
        // usually gets a different stream identifier.
        _ssrc = (uint)(DateTime.UtcNow.Ticks & 0xFFFFFFFF);
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    }

    public string Id { get; }
    public string Kind => "aes67";
    public string Label { get; }
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }
    public VideoFrame? LastVideo { get; private set; }
    public AudioFrame? LastAudio { get; private set; }

    public Task OpenAsync(CancellationToken ct = default)
    {
        try
        {
            // Only IPv4 addresses whose first octet is 224 to 239 pass; anything else leaves the
            // sink closed with Error set.
            if (!TryParseGroup(_group, out var group))
            {
                Error = $"'{_group}' is not a valid IPv4 multicast group";
                IsOpen = false;
                return Task.CompletedTask;
            }
            _udp = new UdpClient(AddressFamily.InterNetwork);
            _udp.MulticastLoopback = true; // a listener on the same host hears the stream.
            // Multicast TTL (IP_MULTICAST_TTL), so the stream reaches beyond the host/rack; Ttl would
            // set only the unicast one.
            _udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 4);
            _destination = new IPEndPoint(group, _port);
            IsOpen = true;
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            IsOpen = false;
            _logger.LogWarning(ex, "AES67 send '{Id}' degraded", Id);
        }
        return Task.CompletedTask;
    }

    /// <summary>The group rule that the AES67 source shares: IPv4, first octet 224 to 239.</summary>
    internal static bool TryParseGroup(string? text, out IPAddress group) =>
        IPAddress.TryParse(text, out group!) && group.AddressFamily == AddressFamily.InterNetwork
        && group.GetAddressBytes()[0] is >= 224 and <= 239;

    public void SubmitVideo(VideoFrame frame) => LastVideo = frame;

    public void SubmitAudio(AudioFrame frame)
    {
        LastAudio = frame;
        if (!IsOpen || _udp is null || _destination is null) return;

        // Chop the bus into fixed ~1 ms packets and send them back-to-back — a CONTINUOUS stream
        // with NO idle gap between packets.
        // The packet size follows the frame's own channel count, not the configured _channels.
        var chans = Math.Max(1, frame.Channels);
        // At 48 kHz this gives 48 frames per packet, at 44.1 kHz it rounds 44.1 to 44; the floor
        // of 1 keeps very low rates from yielding empty packets.
        var framesPerPacket = Math.Max(1, (int)Math.Round(0.001 * _sampleRate));
        var samplesPerPacket = framesPerPacket * chans;
        // The lock keeps sequence, timestamp and socket use in order if frames arrive from more
        // than one thread.
        lock (_gate)
        {
            // Only whole packets are sent; a tail shorter than one packet is carried into the next
            // frame, so the stream stays continuous with its RTP timestamps. A tail of another
            // channel layout cannot join this frame and is dropped.
            var samples = frame.Interleaved;
            if (_tail.Length > 0 && _tailChannels == chans)
                samples = [.. _tail, .. frame.Interleaved];
            var off = 0;
            for (; off + samplesPerPacket <= samples.Length; off += samplesPerPacket)
                SendPacket(samples.AsSpan(off, samplesPerPacket), framesPerPacket);
            _tail = samples[off..];
            _tailChannels = chans;
        }
    }

    private void SendPacket(ReadOnlySpan<float> samples, int framesPerPacket)
    {
        // Each packet is a 12-byte RTP header plus 3 bytes per sample; at 48 kHz stereo that is 12
        // + 48 × 2 × 3 = 300 bytes.
        var payload = new byte[RtpPacket.HeaderSize + samples.Length * 3];
        RtpPacket.WriteHeader(payload.AsSpan(0, RtpPacket.HeaderSize), _payloadType, _sequence, _rtpTimestamp, _ssrc);
        RtpPacket.EncodeFloatsAsL24(samples, payload.AsSpan(RtpPacket.HeaderSize));
        try
        {
            _udp!.Send(payload, payload.Length, _destination);
        }
        catch
        {
            /* egress hiccup — the next packet retries; never let a send fault kill the render thread */
        }

        // Sequence and timestamp advance even when the send throws, so receivers see a gap rather
        // than a repeated number.
        _sequence++;
        // The RTP timestamp counts sample frames, not bytes or samples, and wraps at 2^32 like the
        // sequence wraps at 65536.
        _rtpTimestamp += (uint)framesPerPacket;
    }

    public ValueTask DisposeAsync()
    {
        // IsOpen is cleared before the socket is disposed so SubmitAudio stops sending first.
        IsOpen = false;
        _udp?.Dispose();
        _udp = null;
        return ValueTask.CompletedTask;
    }
}
