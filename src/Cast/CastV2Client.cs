using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.Cast;

/// <summary>
/// CastV2 sender: opens a TLS connection to a Cast device, launches the Default Media Receiver and
/// LOADs a URL into it. For now only the members CastSendSink calls; issue 9 completes it.
/// </summary>
public sealed class CastV2Client : IAsyncDisposable
{
    private readonly ILogger _logger;

    public CastV2Client(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>Connects to the device's CastV2 port and opens the virtual connection to receiver-0.</summary>
    public Task ConnectAsync(string host, int port, CancellationToken ct) =>
        throw new NotSupportedException("CastV2 connect is not implemented yet (issue 9)");

    /// <summary>Launches the Default Media Receiver and LOADs <paramref name="url"/> into it.</summary>
    public Task LoadAsync(string url, string contentType, bool autoplay, CancellationToken ct) =>
        throw new NotSupportedException("CastV2 LOAD is not implemented yet (issue 9)");

    /// <summary>Stops the media session and closes the connection.</summary>
    // Nothing is opened until issue 9, so disposing must succeed: CastSendSink disposes the
    // client on its failure and teardown paths.
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
