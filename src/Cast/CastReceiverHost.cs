/*
 * Runs a CastV2 receiver inside the process. StartAsync makes a self-signed certificate, binds a
 * TLS listener and advertises it over mDNS; the accept loop then gives each sender connection its
 * own ServeAsync task, which reads framed messages, passes them through Handle to HandleReceiver
 * or HandleMedia, and writes any reply back on the same stream. Session, transport, media and
 * connection state is shared across those tasks under one lock. DisposeAsync withdraws the
 * advertisement, cancels the loops, stops the listener and closes every open stream.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Makaretu.Dns;
using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.Cast;

/// <summary>
/// An in-process Cast "Default Media Receiver": advertises <c>_googlecast._tcp</c>, accepts CastV2
/// connections and raises <see cref="MediaLoaded"/>/<see cref="MediaStopped"/> for the senders' LOAD
/// and STOP. Senders that demand device authentication (Chrome tab casting, the Android Cast SDK)
/// cannot use it: only a vendor-issued device certificate can answer their challenge, so the
/// <c>tp.deviceauth</c> namespace goes unanswered. Auth-less senders work.
/// </summary>
public sealed class CastReceiverHost : IAsyncDisposable
{
    /// <summary>
    /// Messages in this namespace are dropped in ServeAsync before Handle sees them, so a challenge
    /// never gets a reply.
    /// </summary>
    private const string NsDeviceAuth = "urn:x-cast:com.google.cast.tp.deviceauth";

    private readonly string _friendlyName;
    private readonly ILogger _logger;
    private readonly string _deviceId;
    // The accept loop lives until dispose, not until the caller's token ends.
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards _connections and the session, transport and media fields, which several connection
    /// tasks read and write.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Each ServeAsync adds its stream here and removes it in its finally, so DisposeAsync can
    /// close whatever is still open.
    /// </summary>
    private readonly List<SslStream> _connections = [];
    private TcpListener? _listener;
    private X509Certificate2? _cert;
    private MulticastService? _mdns;
    private ServiceDiscovery? _sd;
    private ServiceProfile? _profile;
    /// <summary>
    /// Set by a receiver LAUNCH and cleared by a receiver STOP; while it is null, RECEIVER_STATUS
    /// lists no applications.
    /// </summary>
    private string? _sessionId;
    private string? _transportId;
    /// <summary>
    /// Non-null from a LOAD until a STOP; StopMedia uses this to raise MediaStopped only when
    /// something was loaded.
    /// </summary>
    private CastMediaLoad? _media;
    /// <summary>
    /// Incremented on each LOAD, so the first LOAD reports session 1; the value stays after STOP.
    /// </summary>
    private int _mediaSessionId;
    private double _volume = 1.0;
    private bool _muted;

    public CastReceiverHost(string friendlyName, ILogger logger)
    {
        _friendlyName = friendlyName;
        _logger = logger;
        // Stable across restarts, so a sender that remembers the device by id still finds it.
        _deviceId = Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("cast-receiver:" + friendlyName)));
    }

    /// <summary>Raised when a sender LOADs media.</summary>
    public event Action<CastMediaLoad>? MediaLoaded;

    /// <summary>Raised when a sender stops the media or the receiver app.</summary>
    public event Action? MediaStopped;

    /// <summary>The TLS port being advertised; 0 until started.</summary>
    public int CastPort { get; private set; }

    /// <summary>Starts the TLS listener and the mDNS advertisement.</summary>
    public Task StartAsync(CancellationToken ct)
    {
        // The token is checked only here, since the rest of the method runs synchronously.
        ct.ThrowIfCancellationRequested();
        _cert = CreateCertificate();
        try
        {
            _listener = new TcpListener(IPAddress.Any, CastDiscovery.DefaultPort);
            _listener.Start();
        }
        catch (SocketException)
        {
            // 8009 is taken (another receiver on this machine), so any free port is advertised.
            _listener = new TcpListener(IPAddress.Any, 0);
            _listener.Start();
        }

        // Read after binding, because with port 0 the operating system picks the port.
        CastPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // The loop runs on the host's own token, so cancelling ct after start does not stop it.
        _ = Task.Run(() => AcceptLoopAsync(_listener, _cts.Token));

        // AdvertisedHost must return a literal IP address here, because Parse accepts nothing
        // else.
        var address = IPAddress.Parse(CastLan.AdvertisedHost());
        // The instance name joins a prefix and the device id, and points at the bound port and the
        // LAN address.
        _profile = new ServiceProfile("Chromecast-" + _deviceId, CastDiscovery.ServiceType, (ushort)CastPort, [address]);
        foreach (var (key, value) in CastDiscovery.ReceiverTxt(_friendlyName, _deviceId))
            _profile.AddProperty(key, value);
        _mdns = new MulticastService();
        _sd = new ServiceDiscovery(_mdns);
        // Advertise registers the profile for answering queries; after Start, Announce sends it
        // out unprompted.
        _sd.Advertise(_profile);
        _mdns.Start();
        _sd.Announce(_profile);
        _logger.LogInformation("Cast receiver '{Name}' on {Host}:{Port}", _friendlyName, address, CastPort);
        return Task.CompletedTask;
    }

    /// <summary>Stops advertising and closes the listener and connections.</summary>
    public async ValueTask DisposeAsync()
    {
        try
        {
            // A failed unadvertise is only logged, so the rest of teardown still runs.
            if (_profile is not null)
                _sd?.Unadvertise(_profile);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Cast unadvertise failed");
        }

        try { _mdns?.Stop(); } catch { }
        _sd?.Dispose();
        _mdns?.Dispose();
        _sd = null;
        _mdns = null;
        // Cancelling before stopping the listener makes the accept loop return and lets ServeAsync
        // treat the resulting errors as disposal instead of logging them.
        _cts.Cancel();
        try { _listener?.Stop(); } catch { }
        SslStream[] open;
        // A snapshot is taken under the lock because each ServeAsync removes its own entry in its
        // finally while these are being disposed.
        lock (_gate) open = _connections.ToArray();
        foreach (var c in open)
            await c.DisposeAsync().ConfigureAwait(false);
        _cert?.Dispose();
    }

    /// <summary>
    /// A self-signed RSA certificate. It goes through PFX and back so SslStream gets a key it can use
    /// on every platform.
    /// </summary>
    private X509Certificate2 CreateCertificate()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest($"CN={_deviceId}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Validity starts a day back, so a peer whose clock lags by up to a day still sees the
        // certificate as valid.
        using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(2));
        // The PKCS#12 export has no password; the temporary certificate and key are disposed on
        // return and only the reloaded copy is kept.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                // This throws on cancellation or when the listener stops, and any exception ends
                // the loop.
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            // Not awaited, so one slow sender does not hold up accepting the next.
            _ = Task.Run(() => ServeAsync(client, ct));
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using var tcp = client;
        // With leaveInnerStreamOpen false, disposing the TLS stream also closes the network
        // stream.
        var ssl = new SslStream(tcp.GetStream(), false);
        lock (_gate) _connections.Add(ssl);
        var writeLock = new SemaphoreSlim(1, 1);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _cert }, ct)
                .ConfigureAwait(false);
            // ReadAsync yields null when the sender closes, which ends this connection.
            while (await CastMessageCodec.ReadAsync(ssl, ct).ConfigureAwait(false) is { } msg)
            {
                // Binary payloads and device-auth traffic get no answer.
                if (msg.PayloadUtf8 is null || msg.Namespace == NsDeviceAuth)
                    continue;
                string? reply = Handle(msg);
                if (reply is null)
                    continue;
                await writeLock.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // Replies swap source and destination.
                    await CastMessageCodec.WriteAsync(ssl, new CastMessage(msg.DestinationId, msg.SourceId, msg.Namespace, reply), ct)
                        .ConfigureAwait(false);
                }
                finally
                {
                    writeLock.Release();
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "Cast sender connection ended");
        }
        catch
        {
            // disposed
        }
        finally
        {
            // The stream leaves the list before it is disposed, so DisposeAsync's snapshot does
            // not pick it up again.
            lock (_gate) _connections.Remove(ssl);
            await ssl.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Answers one message; null means no reply. A closed sender connection leaves the media playing, as on a device.</summary>
    private string? Handle(CastMessage msg)
    {
        // Non-null, since ServeAsync skips messages without a UTF-8 payload.
        string json = msg.PayloadUtf8!;
        string type = CastJson.TypeOf(json);
        // Echoed in every reply so the sender can match it to its request.
        int requestId = CastJson.RequestIdOf(json);
        switch (msg.Namespace)
        {
            case CastV2Client.NsHeartbeat:
                // Only PING gets a PONG; any other heartbeat message is ignored.
                return type == "PING" ? CastJson.Pong() : null;
            case CastV2Client.NsReceiver:
                return HandleReceiver(type, requestId, json);
            case CastV2Client.NsMedia:
                return HandleMedia(type, requestId, json);
            default:
                // tp.connection CONNECT/CLOSE open and close virtual connections, which need no
                // answer; unknown namespaces are ignored.
                return null;
        }
    }

    private string? HandleReceiver(string type, int requestId, string json)
    {
        switch (type)
        {
            case "LAUNCH":
                using (var doc = JsonDocument.Parse(json))
                {
                    // A missing or non-matching appId reads as a different app and gets
                    // LAUNCH_ERROR.
                    string appId = doc.RootElement.TryGetProperty("appId", out var a) ? a.GetString() ?? "" : "";
                    if (!appId.Equals(CastApps.DefaultMediaReceiver, StringComparison.OrdinalIgnoreCase))
                        return Serialize(new { type = "LAUNCH_ERROR", requestId, reason = "NOT_FOUND" });
                }

                lock (_gate)
                {
                    // ??= keeps an existing session, so a second LAUNCH returns the same session
                    // and transport ids.
                    _sessionId ??= Guid.NewGuid().ToString();
                    _transportId ??= "web-" + Random.Shared.Next(1, 100000);
                }

                return ReceiverStatus(requestId);
            case "STOP":
                lock (_gate)
                {
                    _sessionId = null;
                    _transportId = null;
                }

                // A receiver STOP also ends the media; the status sent back then lists no
                // applications.
                StopMedia();
                return ReceiverStatus(requestId);
            case "SET_VOLUME":
                using (var doc = JsonDocument.Parse(json))
                {
                    if (doc.RootElement.TryGetProperty("volume", out var v))
                    {
                        // Out-of-range levels are clamped, so 1.5 becomes 1 and -0.2 becomes 0; an
                        // absent field keeps its old value.
                        if (v.TryGetProperty("level", out var l) && l.TryGetDouble(out var level))
                            _volume = Math.Clamp(level, 0, 1);
                        // Only JSON true or false changes the mute state.
                        if (v.TryGetProperty("muted", out var m) && m.ValueKind is JsonValueKind.True or JsonValueKind.False)
                            _muted = m.GetBoolean();
                    }
                }

                return ReceiverStatus(requestId);
            case "GET_STATUS":
                return ReceiverStatus(requestId);
            case "GET_APP_AVAILABILITY":
                using (var doc = JsonDocument.Parse(json))
                {
                    var availability = new Dictionary<string, string>();
                    // Each string id in the array gets one entry, and only the Default Media
                    // Receiver id, compared case-insensitively, is available; a non-array appId
                    // gives an empty map.
                    if (doc.RootElement.TryGetProperty("appId", out var ids) && ids.ValueKind == JsonValueKind.Array)
                        foreach (var id in ids.EnumerateArray())
                            if (id.GetString() is { } s)
                                availability[s] = s.Equals(CastApps.DefaultMediaReceiver, StringComparison.OrdinalIgnoreCase)
                                    ? "APP_AVAILABLE"
                                    : "APP_UNAVAILABLE";
                    return Serialize(new { type = "GET_APP_AVAILABILITY", requestId, responseType = "GET_APP_AVAILABILITY", availability });
                }
            default:
                return null;
        }
    }

    private string? HandleMedia(string type, int requestId, string json)
    {
        switch (type)
        {
            case "LOAD":
                CastMediaLoad load;
                using (var doc = JsonDocument.Parse(json))
                {
                    // A LOAD needs media.contentId as a non-empty string; otherwise it is answered
                    // with LOAD_FAILED and state is unchanged.
                    if (!doc.RootElement.TryGetProperty("media", out var media) || !media.TryGetProperty("contentId", out var cid)
                        || cid.GetString() is not { Length: > 0 } contentId)
                        return Serialize(new { type = "LOAD_FAILED", requestId });
                    string contentType = media.TryGetProperty("contentType", out var ctp) ? ctp.GetString() ?? "" : "";
                    // Live only when streamType is exactly LIVE; any other value or none means
                    // buffered.
                    bool live = media.TryGetProperty("streamType", out var stp) && stp.GetString() == "LIVE";
                    load = new CastMediaLoad(contentId, contentType, live);
                }

                lock (_gate)
                {
                    // A new LOAD replaces earlier media without raising MediaStopped.
                    _media = load;
                    _mediaSessionId++;
                }

                _logger.LogInformation("Cast receiver '{Name}' LOAD {Url}", _friendlyName, load.ContentId);
                // Handlers run on the connection task, and the reply is written only after they
                // return.
                MediaLoaded?.Invoke(load);
                return MediaStatus(requestId, "PLAYING", null);
            case "STOP":
                StopMedia();
                // StopMedia raises MediaStopped only if something was loaded, but the IDLE status
                // is sent either way.
                return MediaStatus(requestId, "IDLE", "CANCELLED");
            case "PLAY":
            case "PAUSE":
            case "GET_STATUS":
                // PLAY and PAUSE change no state; the reported state comes from the command, so
                // PAUSE reads PAUSED, PLAY and GET_STATUS read PLAYING, and both read IDLE when
                // nothing is loaded.
                return MediaStatus(requestId, _media is null ? "IDLE" : type == "PAUSE" ? "PAUSED" : "PLAYING", null);
            default:
                return null;
        }
    }

    /// <summary>Raises MediaStopped once per loaded media, although a sender may STOP both the media and the app.</summary>
    private void StopMedia()
    {
        bool had;
        lock (_gate)
        {
            // Test and clear happen together under the lock, so of two concurrent STOPs only one
            // raises the event; the event runs outside the lock.
            had = _media is not null;
            _media = null;
        }

        if (had)
            MediaStopped?.Invoke();
    }

    private string ReceiverStatus(int requestId)
    {
        object[] apps;
        lock (_gate)
        {
            // No session means no applications, so the status text shows whether media is loaded
            // only while the app is launched.
            apps = _sessionId is null
                ? []
                :
                [
                    new
                    {
                        appId = CastApps.DefaultMediaReceiver,
                        displayName = "Default Media Receiver",
                        sessionId = _sessionId,
                        transportId = _transportId,
                        namespaces = new[] { new { name = CastV2Client.NsMedia } },
                        statusText = _media is null ? "Ready To Cast" : "Casting",
                    },
                ];
        }

        return Serialize(new
        {
            type = "RECEIVER_STATUS",
            requestId,
            status = new { applications = apps, volume = new { level = _volume, muted = _muted } },
        });
    }

    private string MediaStatus(int requestId, string playerState, string? idleReason)
    {
        CastMediaLoad? media;
        int session;
        lock (_gate)
        {
            media = _media;
            // Media and session id are read together, so a reply never pairs one LOAD's media with
            // another's session id.
            session = _mediaSessionId;
        }

        return Serialize(new
        {
            type = "MEDIA_STATUS",
            requestId,
            status = new[]
            {
                new
                {
                    mediaSessionId = session,
                    playerState,
                    idleReason,
                    media = media is null
                        ? null
                        : new { contentId = media.ContentId, contentType = media.ContentType, streamType = media.Live ? "LIVE" : "BUFFERED" },
                    currentTime = 0,
                    playbackRate = 1,
                    supportedMediaCommands = 15,
                    volume = new { level = _volume, muted = _muted },
                },
            },
        });
    }

    /// <summary>
    /// All replies share CastJson's serializer options.
    /// </summary>
    private static string Serialize(object value) => JsonSerializer.Serialize(value, CastJson.Options);
}
