namespace TelreLia.MediaNode.Cast;

/// <summary>
/// Serves the HLS directory that CastHlsEncoder writes, so a Cast device can fetch the playlist and
/// segments over the LAN. For now only the members CastSendSink calls; issue 9 completes it.
/// </summary>
public sealed class CastHttpServer : IAsyncDisposable
{
    /// <summary>The base URL, <c>http://&lt;LAN address&gt;:&lt;port&gt;</c>, with no trailing slash.</summary>
    public string Prefix { get; private set; } = "";

    /// <summary>Starts serving the files under <paramref name="rootDir"/> on an ephemeral port.</summary>
    public Task StartAsync(string rootDir, CancellationToken ct) =>
        throw new NotSupportedException("The Cast HTTP server is not implemented yet (issue 9)");

    /// <summary>Stops the server.</summary>
    // Nothing is started until issue 9, so disposing must succeed on CastSendSink's teardown path.
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
