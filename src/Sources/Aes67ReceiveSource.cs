using TelreLia.MediaNode.Graph;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Sources;

/// <summary>
/// Receives an AES67 stream (RTP/L24 over UDP multicast), as <see cref="Sinks.Aes67SendSink"/>
/// sends it, as an audio-only source. Skeleton for now: receiving is completed by issue 8, and
/// until then opening leaves the source closed with that reason in Error.
/// </summary>
public sealed class Aes67ReceiveSource : IMediaSource
{
    private const string Pending = "AES67 receive is not written yet (issue 8)";

    private readonly string _group;
    private readonly int _port;
    private readonly int _channels;
    private readonly int _sampleRate;
    private readonly ILogger _logger;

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
    public bool HasAudio => false;
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }

    /// <summary>Records the failure in Error, as sources do, rather than throwing.</summary>
    public Task OpenAsync(CancellationToken ct = default)
    {
        IsOpen = false;
        Error = Pending;
        _logger.LogWarning("AES67 receive '{Id}' degraded: {Error}", Id, Error);
        return Task.CompletedTask;
    }

    public bool TryGetVideo(out VideoFrame? frame)
    {
        frame = null;
        return false;
    }

    public bool TryGetAudio(out AudioFrame? frame)
    {
        frame = null;
        return false;
    }

    public ValueTask DisposeAsync()
    {
        IsOpen = false;
        return ValueTask.CompletedTask;
    }
}
