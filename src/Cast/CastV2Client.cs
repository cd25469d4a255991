using System.Net.Security;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.Cast;

/// <summary>
/// CastV2 sender: opens a TLS connection to a Cast device, launches the Default Media Receiver and
/// LOADs a URL into it. The media session is kept so dispose can STOP it.
/// </summary>
public sealed class CastV2Client : IAsyncDisposable
{
    internal const string NsConnection = "urn:x-cast:com.google.cast.tp.connection";
    internal const string NsHeartbeat = "urn:x-cast:com.google.cast.tp.heartbeat";
    internal const string NsReceiver = "urn:x-cast:com.google.cast.receiver";
    internal const string NsMedia = "urn:x-cast:com.google.cast.media";
    private const string Sender = "sender-0";
    private const string Receiver = "receiver-0";
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(10);

    private readonly ILogger _logger;
    // The read loop and heartbeat belong to the client, not to the caller's token, so they live
    // until dispose.
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    private readonly List<(Func<CastMessage, bool> Match, TaskCompletionSource<CastMessage> Done)> _waiters = [];
    private TcpClient? _tcp;
    private SslStream? _ssl;
    private Task? _readLoop;
    private Task? _heartbeat;
    private int _nextRequestId;
    private string? _transportId;
    private int? _mediaSessionId;

    public CastV2Client(ILogger logger)
    {
        _logger = logger;
    }

    /// <summary>Connects to the device's CastV2 port and opens the virtual connection to receiver-0.</summary>
    public async Task ConnectAsync(string host, int port, CancellationToken ct)
    {
        _tcp = new TcpClient { NoDelay = true };
        await _tcp.ConnectAsync(host, port, ct).ConfigureAwait(false);
        // Device certificates are self-signed (or chained to the vendor's device CA) and carry no
        // host name, so any certificate is accepted.
        _ssl = new SslStream(_tcp.GetStream(), false, (_, _, _, _) => true);
        await _ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = host }, ct)
            .ConfigureAwait(false);
        await SendAsync(NsConnection, Receiver, CastJson.Connect(), ct).ConfigureAwait(false);
        _readLoop = Task.Run(() => ReadLoopAsync(_cts.Token));
        _heartbeat = Task.Run(() => HeartbeatAsync(_cts.Token));
    }

    /// <summary>Launches the Default Media Receiver and LOADs <paramref name="url"/> into it.</summary>
    /// <returns>The media session id the device reported.</returns>
    public async Task<int> LoadAsync(string url, string contentType, bool autoplay, CancellationToken ct)
    {
        int launchId = NextId();
        // Devices also broadcast RECEIVER_STATUS with requestId 0, so any status that lists the app
        // is taken as well as the direct reply.
        var status = await RequestAsync(NsReceiver, Receiver, CastJson.Launch(launchId, CastApps.DefaultMediaReceiver),
            m => m.Namespace == NsReceiver && (RequestId(m) == launchId || (Type(m) == "RECEIVER_STATUS" && FindApp(m.PayloadUtf8!) is not null)),
            ct).ConfigureAwait(false);
        if (FindApp(status.PayloadUtf8!) is not { } app)
            throw new InvalidOperationException($"Cast LAUNCH failed: {Type(status)}");
        _transportId = app.TransportId;
        await SendAsync(NsConnection, app.TransportId, CastJson.Connect(), ct).ConfigureAwait(false);

        int loadId = NextId();
        var reply = await RequestAsync(NsMedia, app.TransportId, CastJson.Load(loadId, url, contentType, live: true, autoplay),
            m => m.Namespace == NsMedia && RequestId(m) == loadId, ct).ConfigureAwait(false);
        if (Type(reply) != "MEDIA_STATUS")
            throw new InvalidOperationException($"Cast LOAD failed: {Type(reply)}");
        using var doc = JsonDocument.Parse(reply.PayloadUtf8!);
        if (doc.RootElement.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.Array && st.GetArrayLength() > 0
            && st[0].TryGetProperty("mediaSessionId", out var ms) && ms.TryGetInt32(out var sessionId))
            _mediaSessionId = sessionId;
        _logger.LogDebug("Cast LOAD {Url} accepted (media session {Session})", url, _mediaSessionId);
        return _mediaSessionId ?? 0;
    }

    /// <summary>Stops the media session and closes the connection.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_ssl is not null && _readLoop is { IsCompleted: false })
        {
            // Polite teardown: STOP the media and the app, then close both virtual connections.
            // Best effort, with a short bound so a dead device cannot hold up the sink's teardown.
            using var bye = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            try
            {
                if (_transportId is not null && _mediaSessionId is { } ms)
                    await SendAsync(NsMedia, _transportId, CastJson.StopMedia(NextId(), ms), bye.Token).ConfigureAwait(false);
                await SendAsync(NsReceiver, Receiver, CastJson.StopReceiver(NextId()), bye.Token).ConfigureAwait(false);
                if (_transportId is not null)
                    await SendAsync(NsConnection, _transportId, CastJson.Close(), bye.Token).ConfigureAwait(false);
                await SendAsync(NsConnection, Receiver, CastJson.Close(), bye.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Cast STOP on dispose failed");
            }
        }

        _cts.Cancel();
        try { _ssl?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        foreach (var t in new[] { _readLoop, _heartbeat })
        {
            if (t is null) continue;
            try { await t.ConfigureAwait(false); } catch { }
        }

        FailWaiters(new ObjectDisposedException(nameof(CastV2Client)));
        _cts.Dispose();
    }

    private int NextId() => Interlocked.Increment(ref _nextRequestId);

    private async Task<CastMessage> RequestAsync(
        string ns, string destination, string json, Func<CastMessage, bool> match, CancellationToken ct)
    {
        var done = new TaskCompletionSource<CastMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        var waiter = (match, done);
        lock (_waiters) _waiters.Add(waiter);
        try
        {
            await SendAsync(ns, destination, json, ct).ConfigureAwait(false);
            return await done.Task.WaitAsync(ReplyTimeout, ct).ConfigureAwait(false);
        }
        finally
        {
            lock (_waiters) _waiters.Remove(waiter);
        }
    }

    private async Task SendAsync(string ns, string destination, string json, CancellationToken ct)
    {
        var ssl = _ssl ?? throw new InvalidOperationException("Cast client is not connected");
        await _writeLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            await CastMessageCodec.WriteAsync(ssl, new CastMessage(Sender, destination, ns, json), ct).ConfigureAwait(false);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var read = await CastMessageCodec.ReadAsync(_ssl!, ct).ConfigureAwait(false);
                if (read is not { } msg)
                    break;
                if (msg.PayloadUtf8 is null)
                    continue;
                if (msg.Namespace == NsHeartbeat && Type(msg) == "PING")
                {
                    await SendAsync(NsHeartbeat, msg.SourceId, CastJson.Pong(), ct).ConfigureAwait(false);
                    continue;
                }

                if (msg.Namespace == NsConnection && Type(msg) == "CLOSE" && msg.SourceId == Receiver)
                    break;
                lock (_waiters)
                {
                    foreach (var (match, done) in _waiters)
                        if (match(msg))
                            done.TrySetResult(msg);
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "Cast connection read failed");
        }
        catch
        {
            // cancelled by dispose
        }

        FailWaiters(new IOException("Cast device closed the connection"));
    }

    /// <summary>Devices drop a sender that stays silent, so a PING goes out every five seconds.</summary>
    private async Task HeartbeatAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false);
                await SendAsync(NsHeartbeat, Receiver, CastJson.Ping(), ct).ConfigureAwait(false);
            }
        }
        catch
        {
            // cancelled, or the connection is gone; the read loop reports that
        }
    }

    private void FailWaiters(Exception ex)
    {
        lock (_waiters)
            foreach (var (_, done) in _waiters)
                done.TrySetException(ex);
    }

    private static string Type(CastMessage m) => CastJson.TypeOf(m.PayloadUtf8 ?? "");

    private static int RequestId(CastMessage m) => CastJson.RequestIdOf(m.PayloadUtf8 ?? "");

    /// <summary>The Default Media Receiver's transport id in a RECEIVER_STATUS, or null when it is not running.</summary>
    private static (string TransportId, string? SessionId)? FindApp(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("status", out var st) || !st.TryGetProperty("applications", out var apps)
                || apps.ValueKind != JsonValueKind.Array)
                return null;
            foreach (var a in apps.EnumerateArray())
            {
                if (a.TryGetProperty("appId", out var id) && id.GetString() == CastApps.DefaultMediaReceiver
                    && a.TryGetProperty("transportId", out var tr) && tr.GetString() is { Length: > 0 } transport)
                    return (transport, a.TryGetProperty("sessionId", out var s) ? s.GetString() : null);
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }
}
