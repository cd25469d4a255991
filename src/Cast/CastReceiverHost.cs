using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.Cast;

/// <summary>
/// An in-process Cast "Default Media Receiver": advertises <c>_googlecast._tcp</c>, accepts CastV2
/// connections and raises <see cref="MediaLoaded"/>/<see cref="MediaStopped"/> for the senders' LOAD
/// and STOP. For now only the members CastReceiveSource calls; issue 9 completes it.
/// </summary>
public sealed class CastReceiverHost : IAsyncDisposable
{
    private readonly string _friendlyName;
    private readonly ILogger _logger;

    public CastReceiverHost(string friendlyName, ILogger logger)
    {
        _friendlyName = friendlyName;
        _logger = logger;
    }

    /// <summary>Raised when a sender LOADs media.</summary>
    public event Action<CastMediaLoad>? MediaLoaded;

    /// <summary>Raised when a sender stops the media or the receiver app.</summary>
    public event Action? MediaStopped;

    /// <summary>The TLS port being advertised; 0 until started.</summary>
    public int CastPort { get; private set; }

    /// <summary>Starts the TLS listener and the mDNS advertisement.</summary>
    public Task StartAsync(CancellationToken ct) =>
        throw new NotSupportedException("The Cast receiver is not implemented yet (issue 9)");

    /// <summary>Stops advertising and closes the listener and connections.</summary>
    // Nothing is started until issue 9, so disposing must succeed on CastReceiveSource's teardown path.
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
