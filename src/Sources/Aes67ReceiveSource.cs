using System.Net;
using System.Net.Sockets;
using TelreLia.Io.Audio.Aes67;
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Sinks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Sources;

/// <summary>
/// Receives an AES67 stream (RTP/L24 over UDP multicast), as <see cref="Sinks.Aes67SendSink"/>
/// sends it, as an audio-only source. Packets carry about 1 ms each while the graph pulls once per
/// tick and keeps only that pull, so everything received since the previous pull is handed over
/// as one block.
/// </summary>
public sealed class Aes67ReceiveSource : IMediaSource
{
    // At most this much audio waits for a pull; older samples are dropped when the graph stalls.
    private const int MaxPendingMs = 100;
    // A stream silent this long releases its SSRC, so a restarted sender is picked up.
    private static readonly TimeSpan SsrcRelock = TimeSpan.FromSeconds(1);

    private readonly string _group;
    private readonly int _port;
    private readonly int _channels;
    private readonly int _sampleRate;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private readonly List<float> _pending = new();

    private Socket? _socket;
    private IPAddress? _groupAddress;
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private uint? _ssrc;
    private uint _nextTimestamp;
    private DateTime _lastPacketUtc;
    private bool _receivedAny;

    public Aes67ReceiveSource(SourceDefinition def, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        // The same defaults as the AES67 sink, so a bare source hears a bare sink.
        _group = string.IsNullOrWhiteSpace(def.MulticastAddress) ? "239.69.83.67" : def.MulticastAddress;
        _port = def.Port > 0 ? def.Port : 5004;
        _channels = def.Channels > 0 ? def.Channels : 2;
        _sampleRate = def.SampleRate > 0 ? def.SampleRate : 48000;
        _logger = logger ?? NullLogger.Instance;
    }

    public string Id { get; }
    public string Kind => "aes67";
    public string Label { get; }
    public bool HasVideo => false;
    public bool HasAudio => IsOpen || _receivedAny;
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }

    /// <summary>Records the failure in Error, as sources do, rather than throwing.</summary>
    public Task OpenAsync(CancellationToken ct = default)
    {
        try
        {
            // The sink's rule: only IPv4 addresses whose first octet is 224 to 239.
            if (!Aes67SendSink.TryParseGroup(_group, out var group))
            {
                Error = $"'{_group}' is not a valid IPv4 multicast group";
                IsOpen = false;
                return Task.CompletedTask;
            }

            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try
            {
                // Shared with other listeners of the same port on this host.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                socket.Bind(new IPEndPoint(IPAddress.Any, _port));
                socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group));
            }
            catch
            {
                socket.Dispose();
                throw;
            }

            _socket = socket;
            _groupAddress = group;
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => ReceiveLoopAsync(socket, _cts.Token));
            IsOpen = true;
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            IsOpen = false;
            _logger.LogWarning(ex, "AES67 receive '{Id}' degraded", Id);
        }

        return Task.CompletedTask;
    }

    public bool TryGetVideo(out VideoFrame? frame)
    {
        frame = null;
        return false;
    }

    /// <summary>Hands over everything received since the previous call, or false when nothing came.</summary>
    public bool TryGetAudio(out AudioFrame? frame)
    {
        lock (_gate)
        {
            if (_pending.Count == 0)
            {
                frame = null;
                return false;
            }

            frame = new AudioFrame
            {
                Interleaved = _pending.ToArray(),
                Channels = _channels,
                // RTP does not carry the rate, so the configured one is used.
                SampleRate = _sampleRate,
                TimestampUtc = DateTime.UtcNow,
            };
            _pending.Clear();
            return true;
        }
    }

    public async ValueTask DisposeAsync()
    {
        IsOpen = false;
        _cts?.Cancel();
        if (_socket is not null)
        {
            try
            {
                _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.DropMembership, new MulticastOption(_groupAddress!));
            }
            catch
            {
                // the socket may already be unusable; closing it leaves the group anyway
            }

            _socket.Dispose();
        }

        if (_loop is not null)
        {
            try
            {
                await _loop.ConfigureAwait(false);
            }
            catch
            {
                // the loop ends by cancellation or by the closed socket
            }
        }

        _cts?.Dispose();
        _socket = null;
        _loop = null;
    }

    private async Task ReceiveLoopAsync(Socket socket, CancellationToken ct)
    {
        var buffer = new byte[2048];
        var anySender = new IPEndPoint(IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            int n;
            try
            {
                // The port is often shared (5004): a socket bound to it also gets the datagrams of
                // every other group joined on this host, so only those sent to our group are taken.
                var r = await socket.ReceiveMessageFromAsync(buffer, SocketFlags.None, anySender, ct).ConfigureAwait(false);
                if (!r.PacketInformation.Address.Equals(_groupAddress))
                    continue;
                n = r.ReceivedBytes;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException ex)
            {
                _logger.LogDebug(ex, "AES67 receive '{Id}' socket error", Id);
                continue;
            }

            Accept(buffer.AsSpan(0, n));
        }
    }

    private void Accept(ReadOnlySpan<byte> packet)
    {
        // Dynamic payload types only (96-127), as AES67 streams use.
        if (!RtpPacket.TryParseHeader(packet, out var pt, out _, out var timestamp, out var ssrc, out var offset)
            || pt < 96)
            return;
        var payload = packet[offset..];
        var frameBytes = 3 * _channels;
        if (payload.Length == 0 || payload.Length % frameBytes != 0)
            return;

        var now = DateTime.UtcNow;
        var samples = new float[payload.Length / 3];
        RtpPacket.DecodeL24AsFloats(payload, samples);
        lock (_gate)
        {
            if (_ssrc != ssrc)
            {
                // Lock onto one sender; another SSRC is heard only after the current one falls silent.
                if (_ssrc is not null && now - _lastPacketUtc < SsrcRelock)
                    return;
                _ssrc = ssrc;
                _nextTimestamp = timestamp;
            }

            // A timestamp ahead of the expected one means lost packets: their span is filled with
            // silence so the block keeps its length in time. Late or repeated packets are dropped.
            var skipped = (int)(timestamp - _nextTimestamp);
            if (skipped < 0)
                return;
            if (skipped > 0 && skipped < _sampleRate)
                _pending.AddRange(new float[skipped * _channels]);
            _pending.AddRange(samples);
            _nextTimestamp = timestamp + (uint)(samples.Length / _channels);
            _lastPacketUtc = now;
            _receivedAny = true;

            var max = _sampleRate * MaxPendingMs / 1000 * _channels;
            if (_pending.Count > max)
                _pending.RemoveRange(0, _pending.Count - max);
        }
    }
}
