/*
 * Exposes the media node's gRPC control API by converting protobuf requests into calls on one
 * shared MediaGraph and converting the graph's results back into protobuf replies. Requests for
 * graph, source, sink and route changes are converted by the static FromProto helpers, where blank
 * strings become null and unset optional fields take defaults, before they reach the graph.
 * Replies are built through ToSlot and ToProto, which turn null strings into empty ones. Several
 * RPCs catch exceptions and report them in an Error field, while others let exceptions propagate
 * to the gRPC runtime.
 */
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Ipc;
using TelreLia.MediaNode.Protocol;
using TelreLia.MediaNode.AirPlay;
using TelreLia.MediaNode.Cast;
using TelreLia.MediaNode.ShowServer;
using TelreLia.MediaNode.Rtc;
using TelreLia.MediaNode.Sources;
using TelreLia.MediaNode.Sinks;
using Grpc.Core;

namespace TelreLia.MediaNode.Host;

/// <summary>
/// gRPC control surface for the media node: hot-apply the node's sources and
/// sinks, make / change routes, and snapshot the running graph.
/// </summary>
public sealed class MediaNodeControlService : MediaNodeControl.MediaNodeControlBase
{
    /// <summary>
    /// Every RPC handler reads or mutates this single graph, so each change made through one call
    /// is visible to every later call.
    /// </summary>
    private readonly MediaGraph _graph;
    /// <summary>
    /// The listen addresses are held as delegates and invoked on each BuildStatus call, so status
    /// reports the address current at request time rather than at construction.
    /// </summary>
    private readonly Func<string> _httpListen;
    private readonly Func<string> _grpcListen;

    /// <param name="graph">The node's media graph.</param>
    /// <param name="httpListen">Current HTTP listen address (reported in status).</param>
    /// <param name="grpcListen">Current gRPC listen address (reported in status).</param>
    public MediaNodeControlService(MediaGraph graph, Func<string> httpListen, Func<string> grpcListen)
    {
        _graph = graph;
        _httpListen = httpListen;
        _grpcListen = grpcListen;
    }

    /// <inheritdoc />
    public override Task<EngineStatus> GetStatus(StatusRequest request, ServerCallContext context)
    {
        return Task.FromResult(BuildStatus());
    }

    /// <inheritdoc />
    public override async Task<ApplyResult> ApplyGraph(GraphConfig request, ServerCallContext context)
    {
        try
        {
            // Any exception from conversion or from applying, including cancellation of the call
            // token, is caught and returned as Ok = false with its message instead of faulting the
            // call.
            await _graph.ApplyAsync(FromProto(request), context.CancellationToken).ConfigureAwait(false);
            return new ApplyResult { Ok = true };
        }
        catch (Exception ex)
        {
            return new ApplyResult { Ok = false, Error = ex.Message };
        }
    }

    /// <inheritdoc />
    public override async Task<SlotStatus> UpsertSource(SourceConfig request, ServerCallContext context)
    {
        // Unlike ApplyGraph, exceptions are not caught here, so a failed upsert surfaces to the
        // client as a gRPC error rather than as a SlotStatus.
        var source = await _graph.UpsertSourceAsync(FromProto(request), context.CancellationToken).ConfigureAwait(false);
        return ToSlot(source);
    }

    /// <inheritdoc />
    public override async Task<SlotStatus> UpsertSink(SinkConfig request, ServerCallContext context)
    {
        var sink = await _graph.UpsertSinkAsync(FromProto(request), context.CancellationToken).ConfigureAwait(false);
        return ToSlot(sink);
    }

    /// <inheritdoc />
    public override Task<RouteStatus> SetRoute(RouteConfig request, ServerCallContext context)
    {
        // Blank or whitespace input ids become null, so that side of the route is left unset. The
        // reply echoes the raw request strings, so a whitespace id comes back unchanged, whereas
        // BuildStatus reports a null id as "".
        _graph.SetRoute(new RouteDefinition
        {
            OutputId = request.OutputId,
            VideoInputId = string.IsNullOrWhiteSpace(request.VideoInputId) ? null : request.VideoInputId,
            AudioInputId = string.IsNullOrWhiteSpace(request.AudioInputId) ? null : request.AudioInputId,
        });
        return Task.FromResult(new RouteStatus
        {
            OutputId = request.OutputId,
            VideoInputId = request.VideoInputId,
            AudioInputId = request.AudioInputId,
        });
    }

    /// <inheritdoc />
    public override async Task<ApplyResult> RemoveSlot(SlotId request, ServerCallContext context)
    {
        // Reports Ok = true once removal completes; a failure propagates as an exception instead
        // of producing Ok = false.
        await _graph.RemoveSlotAsync(request.Id).ConfigureAwait(false);
        return new ApplyResult { Ok = true };
    }

    /// <inheritdoc />
    public override Task<InspectResult> Inspect(InspectRequest request, ServerCallContext context)
    {
        // An unknown sink id does not fault the call; BuildInspectResult returns a result carrying
        // an Error text.
        return Task.FromResult(BuildInspectResult(request.SinkId));
    }

    /// <inheritdoc />
    public override Task<FrameRingInfo> OpenFrameRing(FrameRingRequest request, ServerCallContext context)
    {
        // Zero or negative dimensions fall back per field to 1920, 1080 and 30 fps. For example,
        // Width = 0 and Height = 720 with Fps = 0 open a 1920x720 ring at 30 fps. The reply
        // carries the path, header size, slot count and slot size a client needs to map the shared
        // memory.
        var ring = _graph.OpenOrCreateRing(request.SourceId,
            request.Width > 0 ? request.Width : 1920,
            request.Height > 0 ? request.Height : 1080,
            request.Fps > 0 ? request.Fps : 30);
        return Task.FromResult(new FrameRingInfo
        {
            SourceId = request.SourceId,
            Path = ring.Path,
            HeaderBytes = SharedMemoryFrameRing.HeaderBytes,
            SlotCount = ring.SlotCount,
            SlotBytes = ring.SlotBytes,
        });
    }

    /// <inheritdoc />
    public override Task<TickResult> Tick(TickRequest request, ServerCallContext context)
    {
        // A Count of zero or less runs one tick. For example, Count = 5 runs five ticks in
        // sequence on the calling thread. If a Tick throws, the exception propagates and no
        // TickResult is returned.
        var count = request.Count <= 0 ? 1 : request.Count;
        var ticked = 0;
        for (var i = 0; i < count; i++)
        {
            _graph.Tick();
            ticked++;
        }
        return Task.FromResult(new TickResult { Ticked = ticked });
    }

    /// <inheritdoc />
    public override Task<NdiSourceList> ListNdiSources(ListNdiSourcesRequest request, ServerCallContext context)
    {
        // Positive waits are capped at 15000 ms, and zero or negative waits default to 2000 ms.
        // For example, 30000 becomes 15 s and -1 becomes 2 s. The same clamp is used by the
        // AirPlay and Cast listings.
        var wait = TimeSpan.FromMilliseconds(request.WaitMs > 0 ? Math.Min(request.WaitMs, 15000) : 2000);
        var list = new NdiSourceList();
        try
        {
            // Discovery runs synchronously for up to the wait. Availability and reason are read
            // after it, so they reflect the discovery state left by this call. Any exception
            // replaces them with Available = false and the exception message.
            var sources = _graph.ListNdiSources(wait);
            list.Available = _graph.NdiDiscovery.IsAvailable;
            list.Error = _graph.NdiDiscovery.UnavailableReason ?? "";
            foreach (var s in sources)
            {
                list.Sources.Add(new NdiSourceEntry { Name = s.Name, UrlAddress = s.UrlAddress ?? "" });
            }
        }
        catch (Exception ex)
        {
            list.Available = false;
            list.Error = ex.Message;
        }
        return Task.FromResult(list);
    }

    /// <inheritdoc />
    public override async Task<AirPlayDeviceList> ListAirPlayDevices(ListAirPlayDevicesRequest request, ServerCallContext context)
    {
        var wait = TimeSpan.FromMilliseconds(request.WaitMs > 0 ? Math.Min(request.WaitMs, 15000) : 2000);
        // Availability here reflects whether sending is possible and is computed before discovery
        // runs. Devices are still listed when sending is unavailable. A discovery exception
        // overwrites Error but leaves Available unchanged.
        var list = new AirPlayDeviceList
        {
            Available = _graph.AirPlayBinaries.CanSend,
            Error = _graph.AirPlayBinaries.CanSend ? "" : AirPlayBinaryProvider.SendMissingMessage(),
        };
        try
        {
            var devices = await _graph.ListAirPlayDevicesAsync(wait, context.CancellationToken).ConfigureAwait(false);
            foreach (var d in devices)
            {
                list.Devices.Add(new AirPlayDeviceEntry
                {
                    Name = d.Name,
                    Host = d.Host,
                    Port = d.Port,
                    Service = d.Service,
                    Audio = d.Audio,
                    VideoAdvertised = d.VideoAdvertised,
                });
            }
        }
        catch (Exception ex)
        {
            list.Error = ex.Message;
        }
        return list;
    }

    /// <inheritdoc />
    public override async Task<CastDeviceList> ListCastDevices(ListCastDevicesRequest request, ServerCallContext context)
    {
        var wait = TimeSpan.FromMilliseconds(request.WaitMs > 0 ? Math.Min(request.WaitMs, 15000) : 2000);
        // Cast availability depends on resolving an ffmpeg path from the graph options; a null
        // path marks the list unavailable, but discovery still runs.
        var ffmpeg = EngineIoCatalog.FfmpegPath(_graph.Options);
        var list = new CastDeviceList
        {
            Available = ffmpeg is not null,
            Error = ffmpeg is not null ? "" : CastBinaryProvider.SendMissingMessage(),
        };
        try
        {
            var devices = await _graph.ListCastDevicesAsync(wait, context.CancellationToken).ConfigureAwait(false);
            foreach (var d in devices)
            {
                list.Devices.Add(new CastDeviceEntry
                {
                    Name = d.Name,
                    Host = d.Host,
                    Port = d.Port,
                    Id = d.Id ?? "",
                    Model = d.Model ?? "",
                    Audio = d.Audio,
                    Video = d.Video,
                });
            }
        }
        catch (Exception ex)
        {
            list.Error = ex.Message;
        }
        return list;
    }

    /// <inheritdoc />
    public override Task<PtzResult> PtzControl(PtzRequest request, ServerCallContext context)
    {
        // Supported separates sources without PTZ from PTZ commands that failed; a null error is
        // sent as "" because protobuf string fields cannot hold null.
        var (ok, supported, error) = _graph.TryPtz(
            request.SourceId,
            request.Pan,
            request.Tilt,
            request.Zoom,
            request.UseSpeed);
        return Task.FromResult(new PtzResult
        {
            Ok = ok,
            Supported = supported,
            Error = error ?? "",
        });
    }

    /// <inheritdoc />
    public override Task<IoCatalog> GetCatalog(CatalogRequest request, ServerCallContext context)
    {
        var catalog = new IoCatalog();
        // The catalog is rebuilt from the graph options on every call. Null reasons and labels
        // become "" because assigning null to a protobuf string field throws.
        foreach (var entry in EngineIoCatalog.Sources(_graph.Options))
        {
            catalog.Sources.Add(new CatalogKind
            {
                Kind = entry.Kind,
                Platforms = entry.Platforms,
                Available = entry.Available,
                UnavailableReason = entry.UnavailableReason ?? "",
                Label = entry.Label ?? "",
            });
        }
        foreach (var entry in EngineIoCatalog.Sinks(_graph.Options))
        {
            catalog.Sinks.Add(new CatalogKind
            {
                Kind = entry.Kind,
                Platforms = entry.Platforms,
                Available = entry.Available,
                UnavailableReason = entry.UnavailableReason ?? "",
                Label = entry.Label ?? "",
            });
        }
        return Task.FromResult(catalog);
    }

    /// <inheritdoc />
    public override async Task<ShowServerStatus> ConnectShowServer(Protocol.ShowServerConnectRequest request, ServerCallContext context)
    {
        // The fully qualified name picks the domain request type over the protobuf type of the
        // same name. Blank credentials and URLs become null, and an empty DirectRtcUrls list
        // becomes null rather than an empty array.
        var link = new TelreLia.MediaNode.ShowServer.ShowServerConnectRequest(
            request.BaseUrl,
            string.IsNullOrWhiteSpace(request.Username) ? null : request.Username,
            string.IsNullOrWhiteSpace(request.Password) ? null : request.Password,
            string.IsNullOrWhiteSpace(request.Token) ? null : request.Token,
            string.IsNullOrWhiteSpace(request.RtcUrl) ? null : request.RtcUrl,
            request.DirectRtcUrls.Count == 0 ? null : request.DirectRtcUrls.ToArray());
        // Connection failures are not caught here and propagate to the client. On success, the
        // status returned by ConnectAsync is converted.
        var status = await _graph.ShowServer.ConnectAsync(link, context.CancellationToken).ConfigureAwait(false);
        return ToProto(status);
    }

    /// <inheritdoc />
    public override async Task<ShowServerStatus> DisconnectShowServer(StatusRequest request, ServerCallContext context)
    {
        // The status is read again after disconnecting, so the reply shows the state left by
        // DisconnectAsync.
        await _graph.ShowServer.DisconnectAsync(context.CancellationToken).ConfigureAwait(false);
        return ToProto(_graph.ShowServer.Status);
    }

    /// <inheritdoc />
    public override Task<ShowServerStatus> GetShowServerStatus(StatusRequest request, ServerCallContext context)
    {
        return Task.FromResult(ToProto(_graph.ShowServer.Status));
    }

    /// <inheritdoc />
    public override async Task<ShowServerSourceList> ListShowServerSources(StatusRequest request, ServerCallContext context)
    {
        var list = new ShowServerSourceList();
        try
        {
            // A listing failure returns a normal reply with Error set instead of faulting the
            // call.
            foreach (var s in await _graph.ShowServer.ListSourcesAsync(context.CancellationToken).ConfigureAwait(false))
            {
                list.Sources.Add(new ShowServerSource
                {
                    Id = s.Id,
                    Kind = s.Kind,
                    Name = s.Name,
                    RoomName = s.RoomName,
                    WebrtcServerId = s.WebRtcServerId ?? "",
                    Live = s.Live,
                    Media = s.Media,
                    Identity = s.Identity ?? "",
                    SubKind = s.SubKind ?? "",
                });
            }
        }
        catch (Exception ex)
        {
            list.Error = ex.Message;
        }
        return list;
    }

    /// <inheritdoc />
    public override async Task<ShowServerInteractiveList> ListShowServerInteractives(StatusRequest request, ServerCallContext context)
    {
        var list = new ShowServerInteractiveList();
        try
        {
            foreach (var interactive in await _graph.ShowServer.ListInteractivesAsync(context.CancellationToken).ConfigureAwait(false))
            {
                var proto = new ShowServerInteractive
                {
                    SystemId = interactive.SystemId,
                    Title = interactive.Title,
                    Running = interactive.Running,
                };
                // Each interactive's display surfaces are copied into the repeated field of its
                // own protobuf entry before that entry is added to the list.
                foreach (var display in interactive.Displays)
                {
                    proto.Displays.Add(new ShowServerInteractiveSurface
                    {
                        Id = display.Id,
                        Label = display.Label,
                        Url = display.Url,
                        Path = display.Path,
                    });
                }
                list.Interactives.Add(proto);
            }
        }
        catch (Exception ex)
        {
            list.Error = ex.Message;
        }
        return list;
    }

    /// <inheritdoc />
    public override async Task<SlotStatus> StartWebRtcOutput(WebRtcOutputRequest request, ServerCallContext context)
    {
        // When no id is supplied, one is generated by slicing "webrtc-" plus 32 hex digits to 16
        // characters. This keeps the prefix and the first 9 hex digits.
        var id = string.IsNullOrWhiteSpace(request.Id)
            ? $"webrtc-{Guid.NewGuid():N}"[..16]
            : request.Id;
        // The label falls back to DisplayName, and then to the id when both are blank.
        var label = string.IsNullOrWhiteSpace(request.Label) ? request.DisplayName : request.Label;
        // An existing sink definition with the same id supplies values for fields the request
        // leaves unset. On first creation it is null, so delays and stored sizes default to 0.
        var stored = _graph.GetSinkDefinition(id);
        var resolved = WebRtcVideoPublish.Resolve(
            request.HasWidth ? request.Width : null,
            request.HasHeight ? request.Height : null,
            request.HasFps ? request.Fps : null,
            stored?.Width ?? 0,
            stored?.Height ?? 0,
            stored?.Fps ?? 0);
        // Identity prefers a non-blank request value over the stored one. Each delay is clamped
        // when present in the request and otherwise taken from the stored definition.
        var sink = await _graph.UpsertSinkAsync(new SinkDefinition
        {
            Id = id,
            Kind = "webrtc",
            Label = string.IsNullOrWhiteSpace(label) ? id : label,
            Name = request.DisplayName,
            DisplayName = request.DisplayName,
            Identity = !string.IsNullOrWhiteSpace(request.Identity) ? request.Identity : stored?.Identity,
            Keyed = request.Keyed,
            AutoNdi = request.HasAutoNdi ? request.AutoNdi : null,
            Width = resolved.Width,
            Height = resolved.Height,
            Fps = resolved.Fps,
            VideoDelayMs = request.HasVideoDelayMs
                ? SinkDefinition.ClampDelayMs(request.VideoDelayMs)
                : stored?.VideoDelayMs ?? 0,
            AudioDelayMs = request.HasAudioDelayMs
                ? SinkDefinition.ClampDelayMs(request.AudioDelayMs)
                : stored?.AudioDelayMs ?? 0,
        }, context.CancellationToken).ConfigureAwait(false);
        // A route is written only if at least one input id is given; otherwise any existing route
        // for this output is left as it was.
        if (!string.IsNullOrWhiteSpace(request.VideoInputId) || !string.IsNullOrWhiteSpace(request.AudioInputId))
        {
            _graph.SetRoute(new RouteDefinition
            {
                OutputId = sink.Id,
                VideoInputId = string.IsNullOrWhiteSpace(request.VideoInputId) ? null : request.VideoInputId,
                AudioInputId = string.IsNullOrWhiteSpace(request.AudioInputId) ? null : request.AudioInputId,
            });
        }
        return ToSlot(sink);
    }

    /// <inheritdoc />
    public override async Task<ApplyResult> StopWebRtcOutput(SlotId request, ServerCallContext context)
    {
        // Removes the slot by id through the same path as RemoveSlot, without checking that the
        // slot is a WebRTC output.
        await _graph.RemoveSlotAsync(request.Id).ConfigureAwait(false);
        return new ApplyResult { Ok = true };
    }

    /// <summary>Build a <see cref="EngineStatus"/> snapshot of the node and its live graph.</summary>
    public EngineStatus BuildStatus()
    {
        // The snapshot supplies slot counts and routes, while sources and sinks are looked up one
        // by one from the id lists. An id whose lookup returns null is skipped.
        var snap = _graph.Snapshot();
        // The version comes from the assembly containing MediaGraph and falls back to "0" when it
        // has no version.
        var status = new EngineStatus
        {
            Version = typeof(MediaGraph).Assembly.GetName().Version?.ToString() ?? "0",
            HttpListen = _httpListen(),
            GrpcListen = _grpcListen(),
            InputSlots = snap.InputSlots,
            OutputSlots = snap.OutputSlots,
        };
        foreach (var id in _graph.SourceIds)
        {
            var src = _graph.GetSource(id);
            if (src is not null)
            {
                status.Sources.Add(ToSlot(src));
            }
        }
        foreach (var id in _graph.SinkIds)
        {
            var sink = _graph.GetSink(id);
            if (sink is not null)
            {
                status.Sinks.Add(ToSlot(sink));
            }
        }
        foreach (var route in snap.Routes)
        {
            status.Routes.Add(new RouteStatus
            {
                OutputId = route.OutputId,
                VideoInputId = route.VideoInputId ?? "",
                AudioInputId = route.AudioInputId ?? "",
            });
        }
        // The show server status is embedded, so a single status call covers the graph and the
        // show server link.
        status.ShowServer = ToProto(_graph.ShowServer.Status);
        return status;
    }

    /// <summary>Build a <see cref="InspectResult"/> for one sink.</summary>
    public InspectResult BuildInspectResult(string sinkId)
    {
        // Reads the sink's last video and audio buffers to report what actually reached it.
        var sink = _graph.GetSink(sinkId);
        if (sink is null)
        {
            return new InspectResult { SinkId = sinkId, Error = $"sink '{sinkId}' not found" };
        }
        var result = new InspectResult
        {
            SinkId = sinkId,
            HasVideo = sink.LastVideo is not null,
            HasAudio = sink.LastAudio is not null,
        };
        // When TryRead finds no identity in the BGRA pixels, GeneratorId, FrameNumber and UtcTicks
        // keep their protobuf defaults.
        if (sink.LastVideo is not null &&
            TelreLia.Core.Media.TestPatterns.VideoFrameIdentity.TryRead(
                sink.LastVideo.Bgra, sink.LastVideo.Width, sink.LastVideo.Height,
                out var genId, out var frameNum, out var utcTicks))
        {
            result.GeneratorId = genId;
            result.FrameNumber = frameNum;
            result.UtcTicks = utcTicks;
        }
        if (sink.LastAudio is not null)
        {
            // This counts interleaved samples across all channels, not frames. For example, 480
            // stereo frames give 960.
            result.AudioSamples = sink.LastAudio.Interleaved.Length;
            // Peak is the largest absolute sample value. For example, samples 0.2, -0.7 and 0.5
            // give 0.7, and an empty buffer leaves 0.
            float peak = 0;
            foreach (var s in sink.LastAudio.Interleaved)
            {
                var a = Math.Abs(s);
                if (a > peak)
                {
                    peak = a;
                }
            }
            result.AudioPeak = peak;
        }
        // For an InspectSink, the presence flags are re-read from the InspectSink's own LastVideo
        // and LastAudio members.
        if (sink is InspectSink inspect)
        {
            result.HasVideo = inspect.LastVideo is not null;
            result.HasAudio = inspect.LastAudio is not null;
        }
        return result;
    }

    /// <summary>Convert a protobuf graph config into a media graph definition.</summary>
    public static GraphDefinition FromProto(GraphConfig cfg)
    {
        // Zero or negative counts, which is what an unset protobuf int reads as, default to 8
        // input slots and 4 output slots.
        var def = new GraphDefinition
        {
            InputSlots = cfg.InputSlots > 0 ? cfg.InputSlots : 8,
            OutputSlots = cfg.OutputSlots > 0 ? cfg.OutputSlots : 4,
        };
        foreach (var s in cfg.Sources)
        {
            def.Sources.Add(FromProto(s));
        }
        foreach (var s in cfg.Sinks)
        {
            def.Sinks.Add(FromProto(s));
        }
        foreach (var r in cfg.Routes)
        {
            // Whitespace input ids become null here, as in SetRoute.
            def.Routes.Add(new RouteDefinition
            {
                OutputId = r.OutputId,
                VideoInputId = string.IsNullOrWhiteSpace(r.VideoInputId) ? null : r.VideoInputId,
                AudioInputId = string.IsNullOrWhiteSpace(r.AudioInputId) ? null : r.AudioInputId,
            });
        }
        return def;
    }

    /// <summary>Convert a protobuf source into a source definition.</summary>
    public static SourceDefinition FromProto(SourceConfig s) => new SourceDefinition
    {
        Id = s.Id,
        Kind = s.Kind,
        Label = s.Label,
        GeneratorId = s.GeneratorId,
        Width = s.Width,
        Height = s.Height,
        Fps = s.Fps,
        PatternKind = s.PatternKind,
        FrequencyHz = s.FrequencyHz,
        RingPath = string.IsNullOrWhiteSpace(s.RingPath) ? null : s.RingPath,
        Url = string.IsNullOrWhiteSpace(s.Url) ? null : s.Url,
        Username = string.IsNullOrWhiteSpace(s.Username) ? null : s.Username,
        Password = string.IsNullOrWhiteSpace(s.Password) ? null : s.Password,
        Name = string.IsNullOrWhiteSpace(s.Name) ? null : s.Name,
        DeviceName = string.IsNullOrWhiteSpace(s.DeviceName) ? null : s.DeviceName,
        MulticastAddress = string.IsNullOrWhiteSpace(s.MulticastAddress) ? null : s.MulticastAddress,
        Port = s.Port,
        Channels = s.Channels,
        SampleRate = s.SampleRate,
        Listen = s.Listen,
        ScaleVideo = !s.HasScaleVideo || s.ScaleVideo,
        RoomName = string.IsNullOrWhiteSpace(s.RoomName) ? null : s.RoomName,
        RtcUrl = string.IsNullOrWhiteSpace(s.RtcUrl) ? null : s.RtcUrl,
        RtcToken = string.IsNullOrWhiteSpace(s.RtcToken) ? null : s.RtcToken,
        ShowServerSourceId = string.IsNullOrWhiteSpace(s.ShowserverSourceId) ? null : s.ShowserverSourceId,
        Identity = string.IsNullOrWhiteSpace(s.Identity) ? null : s.Identity,
        InteractiveId = string.IsNullOrWhiteSpace(s.InteractiveId) ? null : s.InteractiveId,
        SurfaceId = string.IsNullOrWhiteSpace(s.SurfaceId) ? null : s.SurfaceId,
        Enabled = !s.HasEnabled || s.Enabled,
    };

    /// <summary>Convert a protobuf sink into a sink definition.</summary>
    public static SinkDefinition FromProto(SinkConfig s) => new SinkDefinition
    {
        Id = s.Id,
        Kind = s.Kind,
        Label = s.Label,
        Name = s.Name,
        Width = s.Width,
        Height = s.Height,
        Fps = s.Fps,
        Url = string.IsNullOrWhiteSpace(s.Url) ? null : s.Url,
        DeviceName = string.IsNullOrWhiteSpace(s.DeviceName) ? null : s.DeviceName,
        MulticastAddress = string.IsNullOrWhiteSpace(s.MulticastAddress) ? null : s.MulticastAddress,
        Port = s.Port,
        Channels = s.Channels,
        SampleRate = s.SampleRate,
        Listen = s.Listen,
        Keyed = s.Keyed,
        DisplayName = string.IsNullOrWhiteSpace(s.DisplayName) ? null : s.DisplayName,
        Identity = string.IsNullOrWhiteSpace(s.Identity) ? null : s.Identity,
        AutoNdi = s.HasAutoNdi ? s.AutoNdi : null,
        VideoDelayMs = s.HasVideoDelayMs ? SinkDefinition.ClampDelayMs(s.VideoDelayMs) : 0,
        AudioDelayMs = s.HasAudioDelayMs ? SinkDefinition.ClampDelayMs(s.AudioDelayMs) : 0,
        Enabled = !s.HasEnabled || s.Enabled,
    };

    /// <summary>
    /// Enabled is set to true for every sink, and HasPtz is left unset.
    /// </summary>
    private static SlotStatus ToSlot(IMediaSink sink) => new SlotStatus
    {
        Id = sink.Id,
        Kind = sink.Kind,
        Label = sink.Label,
        Open = sink.IsOpen,
        Error = sink.Error ?? "",
        Enabled = true,
    };

    /// <summary>
    /// HasPtz is true only when the source implements IPtzControllable and that instance reports
    /// PtzSupported.
    /// </summary>
    private static SlotStatus ToSlot(IMediaSource source) => new SlotStatus
    {
        Id = source.Id,
        Kind = source.Kind,
        Label = source.Label,
        Open = source.IsOpen,
        Error = source.Error ?? "",
        HasPtz = source is IPtzControllable ptz && ptz.PtzSupported,
        Enabled = true,
    };

    /// <summary>
    /// Null strings in the status are converted to "" because protobuf string fields reject null.
    /// </summary>
    private static ShowServerStatus ToProto(ShowServerStatusDto dto) => new()
    {
        Connected = dto.Connected,
        BaseUrl = dto.BaseUrl ?? "",
        Username = dto.Username ?? "",
        Error = dto.Error ?? "",
        RtcUrl = dto.RtcUrl ?? "",
        Reconnecting = dto.Reconnecting,
    };
}
