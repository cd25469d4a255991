/*
 * Runs the media graph behind a local control server. StartAsync retries starting an ASP.NET Core
 * (Kestrel) app while its HTTP address is still in use, then optionally starts an OSC receiver.
 * The app serves a JSON API and a gRPC service that both read and change the shared MediaGraph.
 * Listen addresses are captured after startup and written to a temp endpoint file, which is
 * rewritten once OSC is up. StartTickLoop separately drives periodic graph ticks and WebRTC
 * recovery. StopAsync and DisposeAsync tear down the loops, then OSC, then the web app.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Net;
using System.Net.Sockets;
using TelreLia.Io.Media.Ingest;
using TelreLia.MediaNode.Audio;
using TelreLia.MediaNode.AirPlay;
using TelreLia.MediaNode.Cast;
using TelreLia.MediaNode.ShowServer;
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Ipc;
using TelreLia.MediaNode.Osc;
using TelreLia.MediaNode.Protocol;
using TelreLia.MediaNode.Rtc;
using Grpc.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.Host;

/// <summary>
/// Hosts media-node over HTTP + JSON, gRPC (same Kestrel app), and optional OSC.
/// </summary>
public sealed class MediaNodeHost : IAsyncDisposable
{
    /// <summary>
    /// The graph this host exposes. Every endpoint, the gRPC service, the OSC receiver and both
    /// background loops operate on this one instance.
    /// </summary>
    private readonly MediaGraph _graph;
    private readonly MediaNodeListenOptions _listen;
    private readonly ILoggerFactory _loggerFactory;
    /// <summary>
    /// True when the constructor built its own console logger factory. Only in that case does
    /// DisposeAsync dispose it, so a factory passed in by the caller is left to the caller.
    /// </summary>
    private readonly bool _ownsLoggerFactory;

    /// <summary>
    /// Set only after Kestrel has started successfully. StartAsync treats null after the retry loop
    /// as a failed bind, and StopAsync uses it to decide whether there is an app to shut down.
    /// </summary>
    private WebApplication? _app;
    private OscReceiver? _osc;
    /// <summary>
    /// One linked source cancels both the tick loop and the WebRTC recovery loop, so stopping one
    /// always stops the other.
    /// </summary>
    private CancellationTokenSource? _tickCts;
    private Task? _tickLoop;
    private Task? _recoverLoop;
    /// <summary>
    /// Empty until Kestrel reports its bound addresses. The control services read these two fields
    /// through lambdas, so they see the values assigned after startup rather than the empty strings
    /// present at construction.
    /// </summary>
    private string _httpListen = "";
    private string _grpcListen = "";
    /// <summary>
    /// Source of the process figures for the resources health endpoint; each request takes a fresh
    /// sample.
    /// </summary>
    private readonly ProcessResourceSampler _processResources = new();

    /// <summary>
    /// When no listen options are given, defaults are used. When no logger factory is given, a
    /// console factory is created and owned by this host.
    /// </summary>
    public MediaNodeHost(MediaGraph graph, MediaNodeListenOptions? listen = null, ILoggerFactory? loggerFactory = null)
    {
        _graph = graph;
        _listen = listen ?? new MediaNodeListenOptions();
        _ownsLoggerFactory = loggerFactory == null;
        _loggerFactory = loggerFactory ?? LoggerFactory.Create(b => b.AddConsole());
    }

    public MediaGraph Graph => _graph;
    public string HttpListen => _httpListen;
    public string GrpcListen => _grpcListen;
    /// <summary>
    /// These three read the receiver live, so they return empty or zero defaults until OSC is
    /// started and again after StopAsync clears it.
    /// </summary>
    public string OscListen => _osc?.ListenDisplay ?? "";
    public string? OscError => _osc?.Error;
    public int OscPort => _osc?.Port ?? 0;

    /// <summary>
    /// Does nothing when listening is disabled, which leaves all listen properties empty. Errors
    /// other than an address-in-use bind failure propagate from the first attempt without any
    /// retry.
    /// </summary>
    public async Task StartAsync(CancellationToken ct = default)
    {
        if (!_listen.Listen)
            return;

        // Holds the last address-in-use exception, which becomes the inner exception if no attempt
        // succeeds.
        Exception? lastBind = null;
        // BindRetries counts extra attempts, so the total is one more. For example, 3 gives 4
        // attempts, and a negative value still gives 1.
        var retries = Math.Max(0, _listen.BindRetries) + 1;
        // A zero or negative configured delay is replaced by 500 ms, so the retry loop never spins
        // without waiting.
        var delay = _listen.BindRetryDelay <= TimeSpan.Zero
            ? TimeSpan.FromMilliseconds(500)
            : _listen.BindRetryDelay;
        // The first catch filter only matches while attempts remain, so it logs and waits. On the
        // final attempt the second filter records the exception and stops the loop.
        for (var attempt = 0; attempt < retries; attempt++)
        {
            try
            {
                await StartKestrelAsync(ct).ConfigureAwait(false);
                lastBind = null;
                break;
            }
            catch (Exception ex) when (ListenConflict.IsAddressInUse(ex) && attempt + 1 < retries)
            {
                lastBind = ex;
                _loggerFactory.CreateLogger("MediaNode.Host")
                    .LogWarning(ex, "HTTP listen {Url} in use; retry {Attempt}/{Retries}",
                        _listen.HttpUrl, attempt + 1, retries);
                // The wait honours the caller's token, so cancelling during a retry pause ends
                // StartAsync with a cancellation exception.
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ListenConflict.IsAddressInUse(ex))
            {
                // Final address-in-use failure. Leaving the loop with _app still null leads to the
                // InvalidOperationException below.
                lastBind = ex;
                break;
            }
        }

        // Kestrel's start only assigns _app on success, so null here means every attempt failed
        // with the address in use.
        if (_app == null)
            throw new InvalidOperationException(ListenConflict.HttpMessage(_listen.HttpUrl), lastBind);

        // Written before OSC starts, so the file already lists HTTP and gRPC if OSC startup then
        // fails or hangs.
        WriteEndpointFile();

        // The OSC bind address defaults to IPv4 loopback when none is configured, so OSC is not
        // exposed on other interfaces unless asked.
        if (_listen.OscEnabled)
        {
            var oscOpts = new OscListenOptions
            {
                Enabled = true,
                Port = _listen.OscPort,
                BindAddress = string.IsNullOrWhiteSpace(_listen.OscBindAddress)
                    ? "127.0.0.1"
                    : _listen.OscBindAddress,
            };
            _osc = new OscReceiver(_graph, oscOpts, _loggerFactory.CreateLogger("MediaNode.Osc"));
            await _osc.StartAsync(ct).ConfigureAwait(false);
            // Rewritten so the file now also carries the OSC listen display.
            WriteEndpointFile();
        }
    }

    /// <summary>
    /// Builds one attempt of the web app and starts it. It assigns _app and the listen strings only
    /// after the start has succeeded, so a failed attempt leaves no partial state behind.
    /// </summary>
    private async Task StartKestrelAsync(CancellationToken ct)
    {
        // Passing the process command line lets the standard ASP.NET Core configuration sources
        // apply for each attempt.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = Environment.GetCommandLineArgs(),
        });

        // The plain HTTP endpoint is always added first. gRPC goes either on a Unix socket
        // (non-Windows with a path set) or on an extra loopback or any-IP HTTP/2 port.
        builder.WebHost.ConfigureKestrel(options =>
        {
            BindHttp(options, _listen.HttpUrl);
            // The Unix socket path is ignored on Windows, where gRPC falls back to the extra TCP
            // port.
            if (!string.IsNullOrWhiteSpace(_listen.UnixSocketPath) && !OperatingSystem.IsWindows())
            {
                var unixPath = _listen.UnixSocketPath!;
                // Creates the parent directory so the bind does not fail on a fresh machine.
                var dir = Path.GetDirectoryName(unixPath);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);
                // A leftover socket file from an earlier run would make the bind fail, so it is
                // removed first. Failures to delete are swallowed and surface later as a bind
                // error.
                try
                {
                    if (File.Exists(unixPath))
                        File.Delete(unixPath);
                }
                catch
                {
                    /* ignore */
                }

                // HTTP/2 only, because this endpoint carries gRPC alone.
                options.ListenUnixSocket(unixPath, lo =>
                {
                    lo.Protocols = HttpProtocols.Http2;
                });
            }
            else
            {
                // gRPC needs HTTP/2, which Kestrel speaks without TLS only on an endpoint without
                // HTTP/1, so gRPC gets a free port of its own on the HTTP host, bound after it.
                var http = new Uri(_listen.HttpUrl);
                BindHttp(options, $"{http.Scheme}://{http.Host}:0", HttpProtocols.Http2);
            }
        });

        // The gRPC service gets its graph from DI, and its address callbacks point back at this
        // host's fields.
        builder.Services.AddGrpc();
        builder.Services.AddSingleton(_graph);
        builder.Services.AddSingleton(sp => new MediaNodeControlService(
            sp.GetRequiredService<MediaGraph>(),
            () => _httpListen,
            () => _grpcListen));
        // These settings govern how minimal-API handlers bind typed request bodies such as
        // SourceDefinition: camelCase, case-insensitive property names, with JSON comments
        // skipped. Responses instead use GraphDefinition.JsonOptions, passed explicitly.
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            o.SerializerOptions.PropertyNameCaseInsensitive = true;
            o.SerializerOptions.ReadCommentHandling = JsonCommentHandling.Skip;
        });
        // Replaces the default providers so framework logs go to a single-line console output.
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(o => o.SingleLine = true);

        var app = builder.Build();
        // The gRPC service and the JSON routes share the same Kestrel app and the same listeners,
        // apart from the dedicated gRPC endpoint.
        app.MapGrpcService<MediaNodeControlService>();
        MapJsonApi(app);

        // A failed start disposes the app before rethrowing. This releases whatever was partially
        // bound, so the next retry starts clean.
        try
        {
            await app.StartAsync(ct).ConfigureAwait(false);
        }
        catch
        {
            await app.DisposeAsync().ConfigureAwait(false);
            throw;
        }

        _app = app;
        // The addresses feature reports the actual bound URLs, including the port the OS chose for
        // port 0.
        var feats = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>();
        var addrs = feats?.Addresses;
        // Takes the first http(s) address as the HTTP listen URL, or joins all addresses if none
        // matches. If no addresses are reported, _httpListen keeps its earlier value.
        if (addrs != null && addrs.Count > 0)
            _httpListen = addrs.FirstOrDefault(u => u.StartsWith("http", StringComparison.OrdinalIgnoreCase)) ?? string.Join(", ", addrs);
        // With a Unix socket, the socket path itself is the gRPC endpoint. Otherwise the last
        // reported address is used, matching the order the endpoints were added above, and the
        // HTTP URL is the fallback.
        _grpcListen = !string.IsNullOrWhiteSpace(_listen.UnixSocketPath) && !OperatingSystem.IsWindows()
            ? _listen.UnixSocketPath!
            : addrs?.LastOrDefault() ?? _httpListen;
    }

    /// <summary>
    /// Registers every JSON route on the app. Each handler calls straight into the graph and
    /// serializes with GraphDefinition.JsonOptions.
    /// </summary>
    private void MapJsonApi(WebApplication app)
    {
        // The same serializer options are used for every JSON response and for the raw graph body
        // read below.
        var json = GraphDefinition.JsonOptions;
        // A separate control service instance, used only to build inspect results for the JSON
        // route. It reads the same listen fields through lambdas.
        var control = new MediaNodeControlService(_graph, () => _httpListen, () => _grpcListen);

        // Builds a full status document on each request from a graph snapshot, live slot objects
        // and their stored definitions.
        app.MapGet("/v1/status", () =>
        {
            var def = _graph.Snapshot();
            // Walks the defined source ids. An id is reported if either a live source or a stored
            // definition exists; missing parts fall back to the other side or to defaults.
            var sourcesList = _graph.DefinedSourceIds
                .Select(id =>
                {
                    var src = _graph.GetSource(id);
                    var srcDef = _graph.GetSourceDefinition(id);
                    // Ids with neither a live object nor a definition yield null and are dropped
                    // by the Where below.
                    if (src == null && srcDef == null)
                        return null;
                    var audioLevels = _graph.TryPeekLevels(id);
                    // A source without a stored definition reports enabled = true. Missing level
                    // data reports a peak of 0 and 0 channels.
                    var enabled = srcDef?.Enabled ?? true;
                    var peakMax = audioLevels?.PeakMax ?? 0f;
                    var channels = audioLevels?.Channels ?? 0;
                    return new
                    {
                        id,
                        kind = src?.Kind ?? srcDef?.Kind,
                        label = src?.Label ?? srcDef?.Label,
                        name = srcDef?.Name,
                        isOpen = src?.IsOpen ?? false,
                        enabled,
                        error = src?.Error,
                        hasVideo = src?.HasVideo ?? false,
                        hasAudio = src?.HasAudio ?? false,
                        ptzSupported = src is IPtzControllable ptz && ptz.PtzSupported,
                        ndiRecvStats = _graph.TryGetNdiRecvStats(id),
                        audioPeakMax = peakMax,
                        audioChannels = channels,
                        audioRms = audioLevels?.Rms,
                        audioPeak = audioLevels?.Peak,
                    };
                })
                .Where(x => x != null);
            // Same merge as for sources. Here hasVideo means a last sink video frame is available,
            // and hasAudio means sink levels exist.
            var sinksList = _graph.DefinedSinkIds
                .Select(id =>
                {
                    var sink = _graph.GetSink(id);
                    var sinkDef = _graph.GetSinkDefinition(id);
                    // Dropped from the output for the same reason as unknown sources.
                    if (sink == null && sinkDef == null)
                        return null;
                    var level = _graph.TryGetSinkLevels(id);
                    var enabled = sinkDef?.Enabled ?? true;
                    return new
                    {
                        id,
                        kind = sink?.Kind ?? sinkDef?.Kind,
                        label = sink?.Label ?? sinkDef?.Label,
                        name = sinkDef?.Name ?? sink?.Label,
                        displayName = sinkDef?.DisplayName,
                        isOpen = sink?.IsOpen ?? false,
                        enabled,
                        error = sink?.Error,
                        hasVideo = _graph.TryGetLastSinkVideo(id, out _),
                        hasAudio = level != null,
                        videoDelayMs = sinkDef?.VideoDelayMs ?? 0,
                        audioDelayMs = sinkDef?.AudioDelayMs ?? 0,
                        audioPeakMax = level?.PeakMax ?? 0f,
                        audioChannels = level?.Channels ?? 0,
                        audioRms = level?.Rms,
                        audioPeak = level?.Peak,
                    };
                })
                .Where(x => x != null);

            // The version falls back to "0" when the graph assembly has no version. The OSC fields
            // are null while no receiver exists.
            return Results.Json(new
            {
                ok = true,
                version = typeof(MediaGraph).Assembly.GetName().Version?.ToString() ?? "0",
                http = _httpListen,
                grpc = _grpcListen,
                osc = _osc?.ListenDisplay,
                oscEnabled = _listen.OscEnabled,
                oscPort = _osc?.Port,
                oscError = _osc?.Error,
                inputSlots = def.InputSlots,
                outputSlots = def.OutputSlots,
                sources = sourcesList,
                sinks = sinksList,
                routes = def.Routes,
                graph = def,
                showServer = _graph.ShowServer.Status,
            }, json);
        });

        // Combines a fresh process sample with the graph's per-tick load snapshot. The process
        // name in the response is a fixed string.
        app.MapGet("/v1/health/resources", () =>
        {
            var process = _processResources.Sample();
            var load = _graph.SnapshotLoad();
            return Results.Json(new
            {
                ok = true,
                timestampUtc = DateTime.UtcNow,
                processorCount = Environment.ProcessorCount,
                process = new
                {
                    pid = process.Pid,
                    name = "medianode-engine",
                    cpuPercent = process.CpuPercent,
                    workingSetBytes = process.WorkingSetBytes,
                    privateBytes = process.PrivateBytes,
                    threadCount = process.ThreadCount,
                },
                tick = new
                {
                    lastMs = load.LastTickMs,
                    ewmaMs = load.EwmaTickMs,
                },
                slots = load.Slots.Select(s => new
                {
                    id = s.Id,
                    role = s.Role,
                    kind = s.Kind,
                    cpuPercent = s.CpuPercent,
                    ewmaMs = s.EwmaMs,
                }),
            }, json);
        });
        // Reads the raw body with the graph's own JSON options rather than the minimal-API ones. A
        // JSON null body throws, which the framework turns into a server error.
        app.MapPost("/v1/graph", async (HttpRequest req, CancellationToken ct) =>
        {
            var body = await JsonSerializer.DeserializeAsync<GraphDefinition>(req.Body, json, ct).ConfigureAwait(false)
                       ?? throw new InvalidOperationException("empty graph");
            await _graph.ApplyAsync(body, ct).ConfigureAwait(false);
            return Results.Json(new { ok = true }, json);
        });
        // Creates or updates one source and echoes its id, kind, label, open state and error.
        app.MapPost("/v1/sources", async (SourceDefinition def, CancellationToken ct) =>
        {
            var src = await _graph.UpsertSourceAsync(def, ct).ConfigureAwait(false);
            return Results.Json(new { id = src.Id, kind = src.Kind, label = src.Label, src.IsOpen, src.Error }, json);
        });
        // The thumbnail route shares ThumbResult with the sink route and supplies only the source
        // encoder.
        app.MapGet("/v1/sources/{id}/thumb", (string id, int? maxWidth, int? quality, string? format, HttpRequest req) =>
            ThumbResult(id, maxWidth, quality, format, req, json,
                (slotId, w, q, fmt) => _graph.TryEncodeSourceThumb(slotId, w, q, fmt)));
        // Returns 404 when the graph has no receive statistics for the id.
        app.MapGet("/v1/sources/{id}/recv-stats", (string id) =>
        {
            var stats = _graph.TryGetNdiRecvStats(id);
            if (stats == null)
                return Results.NotFound();
            return Results.Json(stats, json);
        });

        // Same thumbnail handling as for sources, but encodes from the sink's output.
        app.MapGet("/v1/sinks/{id}/thumb", (string id, int? maxWidth, int? quality, string? format, HttpRequest req) =>
            ThumbResult(id, maxWidth, quality, format, req, json,
                (slotId, w, q, fmt) => _graph.TryEncodeSinkThumb(slotId, w, q, fmt)));

        // A combined level snapshot of all sources and all sinks.
        app.MapGet("/v1/levels", () => Results.Json(new
        {
            sources = _graph.SnapshotLevels(),
            sinks = _graph.SnapshotSinkLevels(),
        }, json));

        // The direction query is passed through to the graph unchanged. The available flag is true
        // whenever at least one device is listed.
        app.MapGet("/v1/audio/devices", (string? direction) =>
        {
            var devices = _graph.ListAudioDevices(direction);
            return Results.Json(new
            {
                portAudioAvailable = devices.Count > 0,
                devices = devices.Select(d => new
                {
                    d.Index,
                    d.Name,
                    d.MaxInputChannels,
                    d.MaxOutputChannels,
                    d.DefaultSampleRate,
                    d.IsDefaultInput,
                    d.IsDefaultOutput,
                    d.Direction,
                }),
            }, json);
        });

        // The kind query filters the listed shareable GPU sources. Each item's kind is reported as
        // its description.
        app.MapGet("/v1/gpu-share/sources", (string? kind) =>
        {
            var items = _graph.ListGpuShareSources(kind);
            return Results.Json(new
            {
                items = items.Select(s => new { name = s.Name, description = s.Kind }),
            }, json);
        });

        app.MapGet("/v1/aes67/streams", () =>
        {
            var streams = _graph.ListAes67Streams();
            return Results.Json(new
            {
                streams = streams.Select(s => new
                {
                    name = s.Label,
                    channels = s.Channels,
                    sampleRate = s.SampleRate,
                    bitDepth = 24, // the L24 payload the AES67 sink sends
                    transport = $"rtp://{s.MulticastAddress}:{s.Port}",
                }),
            }, json);
        });

        // Creates or updates a sink and echoes the same fields as the source route.
        app.MapPost("/v1/sinks", async (SinkDefinition def, CancellationToken ct) =>
        {
            var sink = await _graph.UpsertSinkAsync(def, ct).ConfigureAwait(false);
            return Results.Json(new { id = sink.Id, kind = sink.Kind, label = sink.Label, sink.IsOpen, sink.Error }, json);
        });
        // Applies the route and echoes the request body back unchanged.
        app.MapPost("/v1/routes", (RouteDefinition def) =>
        {
            _graph.SetRoute(def);
            return Results.Json(def, json);
        });
        // Removes whatever slot has this id, source or sink, and always reports ok once removal
        // completes.
        app.MapDelete("/v1/slots/{id}", async (string id) =>
        {
            await _graph.RemoveSlotAsync(id).ConfigureAwait(false);
            return Results.Json(new { ok = true }, json);
        });
        // A count of zero or less, or one that is missing, keeps the router's current value. For
        // example, {"inputSlots":8} sets 8 inputs and leaves the outputs as they are. The response
        // reports the counts read back from the router.
        app.MapPost("/v1/layout", (LayoutJson body) =>
        {
            var inputs = body?.InputSlots > 0 ? body.InputSlots : _graph.Router.InputSlotCount;
            var outputs = body?.OutputSlots > 0 ? body.OutputSlots : _graph.Router.OutputSlotCount;
            _graph.SetLayout(inputs, outputs);
            return Results.Json(new { ok = true, inputSlots = _graph.Router.InputSlotCount, outputSlots = _graph.Router.OutputSlotCount }, json);
        });
        // Starting needs a stored definition; without one, the route answers 404.
        app.MapPost("/v1/slots/{id}/start", async (string id, CancellationToken ct) =>
        {
            var ok = await _graph.StartSlotAsync(id, ct).ConfigureAwait(false);
            return ok
                ? Results.Json(new { ok = true, id }, json)
                : Results.Json(new { ok = false, error = $"slot '{id}' has no stored definition" }, json, statusCode: 404);
        });
        // Returns 404 when the graph reports no slot with this id.
        app.MapPost("/v1/slots/{id}/stop", async (string id) =>
        {
            var ok = await _graph.StopSlotAsync(id).ConfigureAwait(false);
            return ok
                ? Results.Json(new { ok = true, id }, json)
                : Results.Json(new { ok = false, error = $"slot '{id}' not found" }, json, statusCode: 404);
        });
        // Missing or non-positive sizes default to 1920 by 1080 at 30 fps. The reply gives the
        // ring's path and layout so another process can map it.
        app.MapPost("/v1/rings", (FrameRingJson body) =>
        {
            var ring = _graph.OpenOrCreateRing(
                body.SourceId,
                body.Width > 0 ? body.Width : 1920,
                body.Height > 0 ? body.Height : 1080,
                body.Fps > 0 ? body.Fps : 30);
            return Results.Json(new
            {
                sourceId = body.SourceId,
                path = ring.Path,
                headerBytes = SharedMemoryFrameRing.HeaderBytes,
                slotCount = ring.SlotCount,
                slotBytes = ring.SlotBytes,
            }, json);
        });
        // Renames the control service's inspect fields for the JSON shape. An empty error string
        // becomes null.
        app.MapGet("/v1/inspect/{id}", (string id) =>
        {
            var r = control.BuildInspectResult(id);
            return Results.Json(new
            {
                feedId = r.SinkId,
                hasVideo = r.HasVideo,
                producer = r.GeneratorId,
                videoFrameNumber = r.FrameNumber,
                timestampTicks = r.UtcTicks,
                hasAudio = r.HasAudio,
                audioSamples = r.AudioSamples,
                audioPeak = r.AudioPeak,
                error = string.IsNullOrEmpty(r.Error) ? null : r.Error,
            }, json);
        });
        // Runs Tick synchronously on the request thread. A count of zero or less runs a single
        // tick.
        app.MapPost("/v1/tick", (TickJson body) =>
        {
            var n = body.Count <= 0 ? 1 : body.Count;
            for (var i = 0; i < n; i++)
                _graph.Tick();
            return Results.Json(new { ticks = n }, json);
        });
        // The discovery wait defaults to 5000 ms and is clamped to 0–15000 ms, so waitMs=60000
        // waits 15 s. A discovery exception becomes an empty list with its message as the error.
        app.MapGet("/v1/ndi/sources", (int? waitMs) =>
        {
            var wait = TimeSpan.FromMilliseconds(Math.Clamp(waitMs ?? 5000, 0, 15000));
            IReadOnlyList<NdiSourceInfo> sources;
            string? error = null;
            bool available = false;
            try
            {
                sources = _graph.ListNdiSources(wait);
                available = _graph.NdiDiscovery.IsAvailable;
                error = _graph.NdiDiscovery.UnavailableReason;
            }
            catch (Exception ex)
            {
                sources = Array.Empty<NdiSourceInfo>();
                error = ex.Message;
            }

            return Results.Json(new
            {
                available,
                error,
                sources = sources.Select(s => new { s.Name, s.UrlAddress }),
            }, json);
        });
        // Waits 2000 ms by default, within the same 0–15000 ms clamp. Availability here depends on
        // the sender binaries, not on discovery.
        app.MapGet("/v1/airplay/devices", async (int? waitMs, CancellationToken ct) =>
        {
            var wait = TimeSpan.FromMilliseconds(Math.Clamp(waitMs ?? 2000, 0, 15000));
            string? error = null;
            bool available = _graph.AirPlayBinaries.CanSend;
            IReadOnlyList<AirPlayDevice> devices;
            try
            {
                devices = await _graph.ListAirPlayDevicesAsync(wait, ct).ConfigureAwait(false);
                // Devices are still listed when sending is not possible; only the error text
                // explains why.
                if (!available)
                    error = AirPlayBinaryProvider.SendMissingMessage();
            }
            catch (Exception ex)
            {
                devices = Array.Empty<AirPlayDevice>();
                error = ex.Message;
            }

            return Results.Json(new
            {
                available,
                error,
                devices = devices.Select(d => new
                {
                    d.Name,
                    d.Host,
                    d.Port,
                    d.Service,
                    audio = d.Audio,
                    videoAdvertised = d.VideoAdvertised,
                    senderTarget = $"{d.Host}:{d.Port}",
                }),
            }, json);
        });
        // Availability means an FFmpeg path resolves from the graph options. Discovery runs
        // regardless of it.
        app.MapGet("/v1/cast/devices", async (int? waitMs, CancellationToken ct) =>
        {
            var wait = TimeSpan.FromMilliseconds(Math.Clamp(waitMs ?? 2000, 0, 15000));
            string? error = null;
            bool available = EngineIoCatalog.FfmpegPath(_graph.Options) != null;
            IReadOnlyList<CastDevice> devices;
            try
            {
                devices = await _graph.ListCastDevicesAsync(wait, ct).ConfigureAwait(false);
                if (!available)
                    error = CastBinaryProvider.SendMissingMessage();
            }
            catch (Exception ex)
            {
                devices = Array.Empty<CastDevice>();
                error = ex.Message;
            }

            return Results.Json(new
            {
                available,
                error,
                devices = devices.Select(d => new
                {
                    d.Name,
                    d.Host,
                    d.Port,
                    d.Id,
                    d.Model,
                    d.Audio,
                    d.Video,
                    senderTarget = $"{d.Host}:{d.Port}",
                }),
            }, json);
        });
        // Two route shapes share one handler. The path form passes its id, and the body form
        // passes the body id or an empty string.
        app.MapPost("/v1/ptz", (PtzJson body) => ApplyPtz(body.SourceId ?? "", body, json));
        app.MapPost("/v1/sources/{id}/ptz", (string id, PtzJson body) => ApplyPtz(id, body, json));
        // Both status routes share one handler, keyed by source id.
        app.MapGet("/v1/ptz/{id}", (string id) => PtzStatus(id, json));
        app.MapGet("/v1/sources/{id}/ptz", (string id) => PtzStatus(id, json));

        // Lists the source and sink kinds this engine can build, given the current graph options.
        app.MapGet("/v1/catalog", () => Results.Json(new
        {
            sources = EngineIoCatalog.Sources(_graph.Options),
            sinks = EngineIoCatalog.Sinks(_graph.Options),
        }, json));

        // Answers 401 when the connect attempt leaves the client unconnected, and returns the
        // status object either way.
        app.MapPost("/v1/showserver/connect", async (ShowServerConnectJson body, CancellationToken ct) =>
        {
            var st = await _graph.ShowServer.ConnectAsync(
                new TelreLia.MediaNode.ShowServer.ShowServerConnectRequest(body.BaseUrl, body.Username, body.Password, body.Token, body.RtcUrl, body.DirectRtcUrls),
                ct).ConfigureAwait(false);
            return Results.Json(st, json, statusCode: st.Connected ? 200 : 401);
        });
        // Answers with the status read after the disconnect has finished.
        app.MapPost("/v1/showserver/disconnect", async (CancellationToken ct) =>
        {
            await _graph.ShowServer.DisconnectAsync(ct).ConfigureAwait(false);
            return Results.Json(_graph.ShowServer.Status, json);
        });
        app.MapGet("/v1/showserver", () => Results.Json(_graph.ShowServer.Status, json));
        // Failures still answer with status 200; the message goes into the error field next to an
        // empty list.
        app.MapGet("/v1/showserver/sources", async (CancellationToken ct) =>
        {
            try
            {
                var sources = await _graph.ShowServer.ListSourcesAsync(ct).ConfigureAwait(false);
                return Results.Json(new { sources, error = (string?)null }, json);
            }
            catch (Exception ex)
            {
                return Results.Json(new { sources = Array.Empty<object>(), error = ex.Message }, json);
            }
        });
        // Flattens each interactive and its displays into plain objects. A failure gives an empty
        // list with the error message.
        app.MapGet("/v1/showserver/interactives", async (CancellationToken ct) =>
        {
            try
            {
                var items = await _graph.ShowServer.ListInteractivesAsync(ct).ConfigureAwait(false);
                return Results.Json(new
                {
                    items = items.Select(ia => new
                    {
                        systemId = ia.SystemId,
                        title = ia.Title,
                        running = ia.Running,
                        displays = ia.Displays.Select(d => new
                        {
                            id = d.Id,
                            label = d.Label,
                            url = d.Url,
                            path = d.Path,
                        }),
                    }),
                    error = (string?)null,
                }, json);
            }
            catch (Exception ex)
            {
                return Results.Json(new { items = Array.Empty<object>(), error = ex.Message }, json);
            }
        });
        // Creates or updates a WebRTC sink. Any value missing from the body falls back to the
        // stored definition with the same id, then to defaults.
        app.MapPost("/v1/webrtc/outputs", async (WebRtcOutputJson body, CancellationToken ct) =>
        {
            // A generated id is cut to 16 characters: "webrtc-" plus the first 9 hex digits of a
            // new GUID.
            var id = string.IsNullOrWhiteSpace(body.Id)
                ? $"webrtc-{Guid.NewGuid():N}"[..16]
                : body.Id;
            // The label falls back from Label to DisplayName, and below to the id itself.
            var label = string.IsNullOrWhiteSpace(body.Label) ? body.DisplayName : body.Label;
            var existing = _graph.GetSinkDefinition(id);
            // Requested video size and rate are resolved together with the existing sink's values,
            // so a partial update can keep earlier settings.
            var publish = WebRtcVideoPublish.Resolve(body.Width, body.Height, body.Fps, existing?.Width ?? 0, existing?.Height ?? 0, existing?.Fps ?? 0);
            var def = new SinkDefinition
            {
                Id = id,
                Kind = "webrtc",
                Label = string.IsNullOrWhiteSpace(label) ? id : label,
                Name = body.DisplayName,
                DisplayName = body.DisplayName,
                Identity = string.IsNullOrWhiteSpace(body.Identity) ? existing?.Identity : body.Identity,
                Keyed = body.Keyed,
                AutoNdi = body.AutoNdi,
                Width = publish.Width,
                Height = publish.Height,
                Fps = publish.Fps,
                VideoDelayMs = body.VideoDelayMs ?? existing?.VideoDelayMs ?? 0,
                AudioDelayMs = body.AudioDelayMs ?? existing?.AudioDelayMs ?? 0,
            };
            // Delays from the body, or else from the existing definition, are clamped through the
            // sink definition's rule before upsert.
            def.VideoDelayMs = SinkDefinition.ClampDelayMs(def.VideoDelayMs);
            def.AudioDelayMs = SinkDefinition.ClampDelayMs(def.AudioDelayMs);
            var sink = await _graph.UpsertSinkAsync(def, ct).ConfigureAwait(false);
            // The route is set only when a video or audio input is named, so an update without
            // inputs leaves existing routing untouched.
            if (!string.IsNullOrWhiteSpace(body.VideoInputId) || !string.IsNullOrWhiteSpace(body.AudioInputId))
            {
                _graph.SetRoute(new RouteDefinition
                {
                    OutputId = sink.Id,
                    VideoInputId = body.VideoInputId,
                    AudioInputId = body.AudioInputId,
                });
            }
            return Results.Json(new { id = sink.Id, kind = sink.Kind, label = sink.Label, sink.IsOpen, sink.Error }, json);
        });
        // Same removal as the generic slot delete. It does not check that the id belongs to a
        // WebRTC sink.
        app.MapDelete("/v1/webrtc/outputs/{id}", async (string id) =>
        {
            await _graph.RemoveSlotAsync(id).ConfigureAwait(false);
            return Results.Json(new { ok = true }, json);
        });
    }

    /// <summary>
    /// Turns a URL into a Kestrel listener. Only host and port are used; the scheme and path are
    /// ignored.
    /// </summary>
    private void BindHttp(KestrelServerOptions options, string url, HttpProtocols protocols = HttpProtocols.Http1)
    {
        // A malformed URL fails the whole Kestrel configuration with this ArgumentException, so it
        // is not treated as an address-in-use retry.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            throw new ArgumentException($"Invalid listen URL '{url}'");

        // With no explicit port, Uri gives the scheme default, for example 80 for http.
        var port = uri.Port;
        var host = uri.Host;
        if (string.Equals(host, "127.0.0.1", StringComparison.Ordinal) ||
            string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            options.Listen(IPAddress.Loopback, port, lo =>
            {
                lo.Protocols = protocols;
            });
            return;
        }

        if (string.Equals(host, "0.0.0.0", StringComparison.Ordinal) || string.Equals(host, "+", StringComparison.Ordinal))
        {
            options.ListenAnyIP(port, lo =>
            {
                lo.Protocols = protocols;
            });
            return;
        }

        // Any other host must be a literal IP address; IPAddress.Parse throws FormatException for
        // a host name.
        options.Listen(IPAddress.Parse(host), port, lo =>
        {
            lo.Protocols = protocols;
        });
    }

    /// <summary>
    /// Publishes the current endpoints as JSON in a fixed folder under the temp directory. Every
    /// failure is swallowed, so a missing or stale file never stops the host.
    /// </summary>
    private void WriteEndpointFile()
    {
        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "jalrolor");
            Directory.CreateDirectory(dir);
            // The file is overwritten on each call, so it always holds the latest set of listen
            // values.
            var path = Path.Combine(dir, "engine.json");
            var json = JsonSerializer.Serialize(new
            {
                http = _httpListen,
                grpc = _grpcListen,
                unix = _listen.UnixSocketPath,
                osc = _osc?.ListenDisplay,
            }, GraphDefinition.JsonOptions);
            File.WriteAllText(path, json);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shared thumbnail responder. It picks the encode size and quality, then returns raw image
    /// bytes, a JSON wrapper with base64 data, or 404.
    /// </summary>
    private static IResult ThumbResult(
        string id,
        int? maxWidth,
        int? quality,
        string? format,
        HttpRequest req,
        JsonSerializerOptions json,
        Func<string, int, int, string?, byte[]?> encode)
    {
        byte[]? bytes;
        try
        {
            // Width defaults to 320 when missing or non-positive.
            var w = maxWidth is > 0 ? maxWidth.Value : 320;
            // Quality is clamped to 20–90, and missing or non-positive gives 48. For example, 5
            // becomes 20, 100 becomes 90 and 0 becomes 48.
            var q = quality is > 0 ? Math.Clamp(quality.Value, 20, 90) : 48;
            bytes = encode(id, w, q, format);
        }
        catch
        {
            bytes = null;
        }

        // Encoder exceptions, a null result and an empty result all surface as 404.
        if (bytes == null || bytes.Length == 0)
            return Results.NotFound();

        // The mime type follows the requested format, so the bytes must come from the same format
        // choice the encoder made.
        var png = TelreLia.Io.Media.Senders.BgraJpegThumbnail.WantsPng(format);
        var mime = png ? "image/png" : "image/jpeg";
        var accept = req.Headers.Accept.ToString();
        if (string.Equals(format, "json", StringComparison.OrdinalIgnoreCase)
            || (accept.Contains("application/json", StringComparison.OrdinalIgnoreCase)
                && !accept.Contains("image/", StringComparison.OrdinalIgnoreCase)))
        {
            var b64 = Convert.ToBase64String(bytes);
            return Results.Json(new
            {
                jpeg = png ? null : b64,
                png = png ? b64 : null,
                dataUrl = $"data:{mime};base64,{b64}",
                mime,
            }, json);
        }

        // The default response is the raw image bytes with the chosen mime type.
        return Results.File(bytes, mime);
    }

    /// <summary>
    /// A non-blank route id wins over the body's SourceId. The graph reports whether the id
    /// resolved, whether PTZ is supported, and any error.
    /// </summary>
    private IResult ApplyPtz(string sourceId, PtzJson body, JsonSerializerOptions json)
    {
        var id = string.IsNullOrWhiteSpace(sourceId) ? body.SourceId : sourceId;
        var (resolved, supported, error) = _graph.TryPtz(id ?? "", body.Pan, body.Tilt, body.Zoom, body.UseSpeed);
        // The supported flag appears under two names in the response.
        return Results.Json(new { ok = resolved, supported, error, ptzSupported = supported }, json);
    }

    /// <summary>
    /// An unknown source still answers 200, with ok = false and an error message. Supported
    /// requires the source to implement IPtzControllable and report support.
    /// </summary>
    private IResult PtzStatus(string id, JsonSerializerOptions json)
    {
        var src = _graph.GetSource(id);
        if (src == null)
            return Results.Json(new { ok = false, ptzSupported = false, supported = false, error = $"source '{id}' not found" }, json);

        var supported = src is IPtzControllable ptz && ptz.PtzSupported;
        return Results.Json(new { ok = true, ptzSupported = supported, supported, sourceId = id }, json);
    }

    /// <summary>
    /// Request body records are bound with the case-insensitive, comment-skipping options set in
    /// StartKestrelAsync. Missing numbers bind as 0, which the handlers treat as "use the default".
    /// </summary>
    private sealed record LayoutJson(int InputSlots, int OutputSlots);
    private sealed record FrameRingJson(string SourceId, int Width, int Height, int Fps);
    private sealed record TickJson(int Count);
    private sealed record PtzJson(string SourceId, float Pan, float Tilt, float Zoom, bool UseSpeed);
    /// <summary>
    /// Credentials and RTC endpoints are passed unchanged into the show server connect request.
    /// </summary>
    private sealed record ShowServerConnectJson(
        string BaseUrl,
        string Username,
        string Password,
        string Token,
        string? RtcUrl,
        string[]? DirectRtcUrls);

    /// <summary>
    /// Nullable members let the handler tell "not sent" apart from zero or false, so stored or
    /// default values can fill the gaps.
    /// </summary>
    private sealed record WebRtcOutputJson(
        string Id,
        string Label,
        string DisplayName,
        string? Identity,
        bool Keyed,
        bool? AutoNdi,
        string? VideoInputId,
        string? AudioInputId,
        int? VideoDelayMs,
        int? AudioDelayMs,
        int? Width,
        int? Height,
        int? Fps);

    /// <summary>
    /// Stops the loops and servers first; it disposes the logger factory only when this host
    /// created it.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        if (_ownsLoggerFactory)
            _loggerFactory.Dispose();
    }

    /// <summary>
    /// Restarts both background loops on one token linked to the caller's. An fps value is turned
    /// into an interval of at least 8 ms. For example, 60 gives about 16.7 ms, 200 gives 8 ms, and
    /// 0 or less gives 1000 ms.
    /// </summary>
    public void StartTickLoop(int fps, CancellationToken ct)
    {
        // Any earlier loops are cancelled first, so two tick loops never run at the same time.
        StopTickLoop();
        _tickCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var interval = TimeSpan.FromMilliseconds(Math.Max(8, 1000.0 / Math.Max(1, fps)));
        var linked = _tickCts.Token;
        // PeriodicTimer does not queue missed ticks, so a slow Tick delays the next one instead of
        // causing a burst. Cancellation ends the loop with an exception inside the task.
        _tickLoop = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(interval);
            while (await timer.WaitForNextTickAsync(linked).ConfigureAwait(false))
                _graph.Tick();
        }, linked);

        // Calls WebRTC recovery once a second on its own task. Cancellation while the token is set
        // ends the loop; other failures are logged at debug level and the loop keeps going.
        _recoverLoop = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync(linked).ConfigureAwait(false))
            {
                try
                {
                    await _graph.RecoverWebRtcAsync(linked).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (linked.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _loggerFactory.CreateLogger("MediaNode.Host").LogDebug(ex, "WebRTC recover");
                }
            }
        }, linked);
    }

    /// <summary>
    /// Cancels and releases both loops without awaiting them; they end when they see the
    /// cancellation. It is safe to call when no loop is running.
    /// </summary>
    public void StopTickLoop()
    {
        try
        {
            // Exceptions thrown by cancellation callbacks are swallowed so cleanup continues.
            _tickCts?.Cancel();
        }
        catch
        {
        }

        _tickCts?.Dispose();
        _tickCts = null;
        _tickLoop = null;
        _recoverLoop = null;
    }

    /// <summary>
    /// Shuts down in order: the loops first, then OSC, then the web app. Each field is cleared
    /// after its part stops, so calling it again does nothing more.
    /// </summary>
    public async Task StopAsync(CancellationToken ct = default)
    {
        StopTickLoop();
        if (_osc != null)
        {
            await _osc.DisposeAsync().ConfigureAwait(false);
            _osc = null;
        }

        // The app is stopped gracefully with the caller's token before being disposed, which frees
        // its listeners and any Unix socket.
        if (_app != null)
        {
            await _app.StopAsync(ct).ConfigureAwait(false);
            await _app.DisposeAsync().ConfigureAwait(false);
            _app = null;
        }
    }
}
