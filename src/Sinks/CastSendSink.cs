/*
 * Sends the composed graph to a Google Cast device by encoding it to HLS with FFmpeg, serving that
 * output over a local HTTP server, and telling the device to load the playlist URL. OpenAsync
 * resolves the target, either parsed directly or found by an mDNS browse, and creates a unique
 * temp directory. It then starts the encoder, a keepalive pump and the HTTP server, and returns
 * while a background task waits for the first playlist and issues the LOAD. The LOAD tries the
 * in-process CASTV2 client first and the go-chromecast CLI second. TeardownAsync cancels the
 * shared lifetime token, then releases the client, sidecar, encoder and server in that order.
 */
using TelreLia.MediaNode.AirPlay;
using TelreLia.MediaNode.Cast;
using TelreLia.MediaNode.Graph;
using TelreLia.Io.Media;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Sinks;

/// <summary>
/// Google Cast send: encode HLS with FFmpeg → serve on LAN → CASTV2 LOAD (in-process client) →
/// the device plays the HLS URL. go-chromecast remains an optional CLI fallback.
/// </summary>
public sealed class CastSendSink : IMediaSink
{
    private readonly SinkDefinition _def;
    private readonly CastBinaryProvider _provider;
    private readonly string? _ffmpegPath;
    private readonly ILogger _logger;
    /// <summary>
    /// Shared by the submit methods, the keepalive pump and the LOAD task; each of them checks for
    /// null because teardown clears it.
    /// </summary>
    private CastHlsEncoder? _encoder;
    private CastHttpServer? _http;
    /// <summary>
    /// Written only through Interlocked, so the LOAD task and TeardownAsync agree on which of them
    /// disposes a connected client.
    /// </summary>
    private CastV2Client? _client;
    /// <summary>
    /// Holds the go-chromecast load process when the CLI path was used; when it is set,
    /// TeardownAsync also runs a stop command against the device.
    /// </summary>
    private AirPlaySidecar? _sidecar;
    private string? _hlsDir;
    // The pump and the LOAD task live as long as the sink: the token passed to OpenAsync may be a
    // request's, which ends as soon as the request returns.
    private CancellationTokenSource? _life;

    /// <summary>
    /// Only the id is validated here; the label falls back to the id when blank, and a null
    /// ffmpegPath is reported by OpenAsync as an Error, not thrown.
    /// </summary>
    public CastSendSink(SinkDefinition def, CastBinaryProvider provider, string? ffmpegPath, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        _def = def;
        _provider = provider;
        _ffmpegPath = ffmpegPath;
        _logger = logger ?? NullLogger.Instance;
        Id = def.Id;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label!;
    }

    public string Id { get; }
    public string Kind => "cast";
    public string Label { get; }
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }
    public VideoFrame? LastVideo { get; private set; }
    public AudioFrame? LastAudio { get; private set; }
    public CastDevice? Target { get; private set; }

    /// <summary>
    /// Any exception inside the try, cancellation included, is caught, stored in Error and followed
    /// by a teardown of whatever was already built.
    /// </summary>
    public async Task OpenAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(_ffmpegPath))
        {
            Error = CastBinaryProvider.SendMissingMessage();
            IsOpen = false;
            return;
        }

        try
        {
            // The device spec is the first non-blank of DeviceName, Name and Url; for example, a
            // blank DeviceName and a Name of "Living Room" give "Living Room".
            string? spec = FirstNonEmpty(_def.DeviceName, _def.Name, _def.Url);
            if (string.IsNullOrWhiteSpace(spec))
            {
                Error = "Google Cast output needs deviceName (discovered Chromecast / TV, or host:port)";
                IsOpen = false;
                return;
            }

            CastDevice target;
            // A spec the parser accepts skips discovery; any other value is treated as a device
            // name to look up over mDNS.
            if (CastTargetParser.TryParse(spec, out CastDevice? parsed))
            {
                target = parsed!;
            }
            else
            {
                // Port doubles as the browse time in milliseconds when a name must be discovered:
                // 0 gives 2500 ms, 100 is raised to 500 ms, and 20000 is cut to 8000 ms.
                int mdnsMs = _def.Port > 0 ? Math.Clamp(_def.Port, 500, 8000) : 2500;
                IReadOnlyList<CastDevice> found = await CastDiscovery.BrowseAsync(
                    TimeSpan.FromMilliseconds(mdnsMs), _logger, ct).ConfigureAwait(false);
                CastDevice? match = CastDiscovery.Find(found, spec);
                if (match is null)
                {
                    // When some devices were seen, at most eight of their names are listed in the
                    // error.
                    Error = found.Count == 0
                        ? $"Cast device '{spec}' not found (mDNS browse returned none)"
                        : $"Cast device '{spec}' not found. Seen: {string.Join(", ", found.Select(d => d.Name).Take(8))}";
                    IsOpen = false;
                    return;
                }

                target = match;
            }

            // Target is set before anything is started, so that TeardownAsync can address the
            // device with the CLI stop command.
            Target = target;
            // A fresh GUID gives each open its own directory, and Sanitize maps every character
            // that is not a letter or digit to an underscore, so id "tv/1" becomes "tv_1".
            _hlsDir = Path.Combine(Path.GetTempPath(), $"bp-cast-{Sanitize(Id)}-{Guid.NewGuid():N}");
            System.IO.Directory.CreateDirectory(_hlsDir);

            // Video is encoded only when the target reports video support; audio is always
            // included.
            bool sendVideo = target.Video;
            // Width and height have floors of 160 and 90, and an fps of zero or less becomes 30,
            // so a 0×0 definition encodes 160×90 at 30 fps.
            _encoder = new CastHlsEncoder(
                _ffmpegPath, _hlsDir, _logger,
                Math.Max(160, _def.Width), Math.Max(90, _def.Height),
                _def.Fps <= 0 ? 30 : _def.Fps,
                sendVideo, withAudio: true);
            await _encoder.StartAsync(ct).ConfigureAwait(false);

            // The lifetime source is created only after the encoder has started, so a failed
            // encoder start leaves no background tasks to stop.
            _life = new CancellationTokenSource();
            CancellationToken life = _life.Token;
            // The pump starts before the server, so the encoder receives black and silent input
            // even if no source has submitted anything yet.
            _ = Task.Run(() => KeepalivePumpAsync(life), life);

            _http = new CastHttpServer();
            await _http.StartAsync(_hlsDir, ct).ConfigureAwait(false);

            IsOpen = true;
            Error = null;
            _logger.LogInformation(
                "Cast send '{Id}' encoding HLS for {Host}:{Port} ({Name})",
                Id, target.Host, target.Port, target.Name);

            // The LOAD runs in the background because it first waits up to 12 seconds for a
            // playlist; OpenAsync returns as soon as the server is listening.
            _ = Task.Run(() => LoadWhenReadyAsync(target, life), life);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            IsOpen = false;
            _logger.LogWarning(ex, "Cast send '{Id}' degraded", Id);
            // Releases the partly built encoder, server and pump, so a later OpenAsync starts from
            // nothing.
            await TeardownAsync().ConfigureAwait(false);
        }
    }

    private async Task LoadWhenReadyAsync(CastDevice target, CancellationToken ct)
    {
        try
        {
            if (_encoder is null || _http is null)
            {
                return;
            }

            // The device gets the URL only after the encoder has written a playlist, so its first
            // request finds a file.
            await _encoder.WaitForPlaylistAsync(TimeSpan.FromSeconds(12), ct).ConfigureAwait(false);
            string url = _http.Prefix + "/index.m3u8";
            const string contentType = "application/x-mpegURL";

            // The in-process client is tried first; the CLI fallback runs only when it fails and a
            // binary can be resolved.
            bool loaded = await TryLoadV2Async(target, url, contentType, ct).ConfigureAwait(false);
            if (!loaded)
            {
                loaded = await TryLoadSidecarAsync(target, url, contentType, ct).ConfigureAwait(false);
            }

            if (!loaded)
            {
                Error = "Cast LOAD failed (CASTV2 and go-chromecast). Is the device on this LAN?";
                _logger.LogWarning(
                    "Cast send '{Id}' could not LOAD {Url} onto {Host}",
                    Id, url, target.Host);
                return;
            }

            _logger.LogInformation("Cast send '{Id}' playing {Url} on {Name}", Id, url, target.Name);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            _logger.LogWarning(ex, "Cast send '{Id}' LOAD failed", Id);
        }
    }

    private async Task<bool> TryLoadV2Async(
        CastDevice target, string url, string contentType, CancellationToken ct)
    {
        var client = new CastV2Client(_logger);
        try
        {
            // A port of zero or less falls back to the discovery default.
            await client.ConnectAsync(target.Host, target.Port <= 0 ? CastDiscovery.DefaultPort : target.Port, ct)
                .ConfigureAwait(false);
            await client.LoadAsync(url, contentType, autoplay: true, ct).ConfigureAwait(false);
            // The client is kept only after a successful LOAD; a failed one is disposed below. A
            // teardown that ran meanwhile (it cancels ct before it takes _client) leaves it to us.
            Interlocked.Exchange(ref _client, client);
            // CompareExchange returns client only when teardown has not taken it yet; this task
            // then reclaims it, and the throw sends it to the catch below for disposal. If
            // teardown already took it, teardown disposes it and true is returned.
            if (ct.IsCancellationRequested && Interlocked.CompareExchange(ref _client, null, client) == client)
                throw new OperationCanceledException(ct);
            return true;
        }
        catch (Exception ex)
        {
            // Every failure here, cancellation included, becomes false so that the caller moves on
            // to the CLI.
            _logger.LogDebug(ex, "In-process CASTV2 LOAD failed; will try sidecar if present");
            await client.DisposeAsync().ConfigureAwait(false);
            return false;
        }
    }

    private async Task<bool> TryLoadSidecarAsync(
        CastDevice target, string url, string contentType, CancellationToken ct)
    {
        // Without a resolvable binary the fallback is skipped, and that counts as a failed LOAD.
        string? binary = _provider.ResolveSend();
        if (binary is null)
        {
            return false;
        }

        try
        {
            string[] args =
            [
                "load", url, "--addr", target.Host,
                "--port", (target.Port <= 0 ? CastDiscovery.DefaultPort : target.Port).ToString(),
                "--content-type", contentType,
                "--transcode=false",
                "--detach",
            ];
            _sidecar = AirPlaySidecar.Start(binary, args, redirectInput: false, redirectOutput: false);
            // Success is judged 800 ms after start: a process that is still running, or one that
            // exited with code 0 or with no code, counts as loaded; a non-zero exit is a failure,
            // with its stderr summary as Error.
            await Task.Delay(800, ct).ConfigureAwait(false);
            if (_sidecar.HasExited && (_sidecar.ExitCode ?? 0) != 0)
            {
                Error = string.IsNullOrWhiteSpace(_sidecar.StderrSummary())
                    ? "go-chromecast exited immediately"
                    : _sidecar.StderrSummary();
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "go-chromecast LOAD failed");
            return false;
        }
    }

    public void SubmitVideo(VideoFrame frame)
    {
        // LastVideo is recorded even before open; once it is set, the keepalive pump stops sending
        // black frames.
        LastVideo = frame;
        _encoder?.SendVideo(frame.Bgra);
    }

    public void SubmitAudio(AudioFrame frame)
    {
        LastAudio = frame;
        if (_encoder is not { } encoder)
        {
            return;
        }

        // Float samples are converted to 16-bit PCM bytes before they reach the encoder.
        byte[] pcm = PcmConvert.ToPcm16Bytes(frame.Interleaved);
        encoder.SendAudio(pcm);
    }

    /// <summary>
    /// Keeps the encoder fed until real media arrives: each tick sends a black frame while no video
    /// has been submitted and a silent block while no audio has been submitted, then waits one
    /// frame period.
    /// </summary>
    private async Task KeepalivePumpAsync(CancellationToken ct)
    {
        // Read once: teardown nulls the field while this loop may still be running.
        CastHlsEncoder? encoder = _encoder;
        if (encoder is null)
        {
            return;
        }

        int width = Math.Max(160, _def.Width);
        int height = Math.Max(90, _def.Height);
        // The fps is clamped to 1..60 here, so a tick is never shorter than about 16.7 ms; at 30
        // fps it is 33.3 ms.
        int fps = Math.Clamp(_def.Fps <= 0 ? 30 : _def.Fps, 1, 60);
        // One frame of zero bytes at the encoder size, for example 160 × 90 × 4 = 57,600 bytes.
        byte[] black = new byte[width * height * 4];
        // One frame period of zero bytes: at 30 fps, 48000 / 30 = 1600, and 1600 × 2 × 2 = 6400
        // bytes.
        byte[] silence = new byte[Math.Max(1, 48000 / fps) * 2 * 2];
        TimeSpan delay = TimeSpan.FromMilliseconds(1000.0 / fps);
        // Cancellation of the lifetime token by TeardownAsync is the normal exit and is swallowed.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (LastVideo is null)
                {
                    encoder.SendVideo(black);
                }

                if (LastAudio is null)
                {
                    encoder.SendAudio(silence);
                }

                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task TeardownAsync()
    {
        // Cancelling first signals the pump and the LOAD task to stop before the objects they use
        // are disposed.
        _life?.Cancel();
        _life?.Dispose();
        _life = null;
        // Taking the client with Exchange pairs with TryLoadV2Async, so only one side disposes it.
        if (Interlocked.Exchange(ref _client, null) is { } client)
            await client.DisposeAsync().ConfigureAwait(false);

        // When the CLI was used, a separate stop command is run against the device and given 400
        // ms before the load process itself is disposed; any error in that step is ignored.
        if (_sidecar is not null)
        {
            string? binary = _provider.ResolveSend();
            CastDevice? target = Target;
            if (binary is not null && target is not null)
            {
                try
                {
                    string[] stopArgs =
                    [
                        "stop", "--addr", target.Host, "--port",
                        (target.Port <= 0 ? CastDiscovery.DefaultPort : target.Port).ToString(),
                    ];
                    await using AirPlaySidecar stop = AirPlaySidecar.Start(
                        binary, stopArgs, redirectInput: false, redirectOutput: false);
                    await Task.Delay(400).ConfigureAwait(false);
                }
                catch
                {
                    // best effort
                }
            }

            await _sidecar.DisposeAsync().ConfigureAwait(false);
            _sidecar = null;
        }

        if (_encoder is not null)
        {
            await _encoder.DisposeAsync().ConfigureAwait(false);
            _encoder = null;
        }

        if (_http is not null)
        {
            await _http.DisposeAsync().ConfigureAwait(false);
            _http = null;
        }

        _hlsDir = null;
    }

    /// <summary>
    /// Returns null when every value is null, empty or whitespace.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (string? v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
            {
                return v;
            }
        }

        return null;
    }

    private static string Sanitize(string id) =>
        new string(id.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    public async ValueTask DisposeAsync()
    {
        // IsOpen is cleared before teardown starts, so the sink reports closed while its resources
        // are released.
        IsOpen = false;
        await TeardownAsync().ConfigureAwait(false);
    }
}
