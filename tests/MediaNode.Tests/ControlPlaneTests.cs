/*
 * Starts real engine processes through EngineProcess and drives the media graph over each control
 * plane: HTTP with JSON, gRPC over a Unix socket or TCP, and OSC over UDP. Most tests build a
 * small graph of test-pattern and test-tone sources routed to inspect sinks. They then either
 * advance it with explicit ticks or poll /v1/status until a change shows, and read back status,
 * inspect results, thumbnails, frame rings and PTZ answers. Two tests need no engine: they check
 * ListenConflict's address-in-use detection and OscMessage argument encoding. Each engine is
 * disposed through await using, so the process ends with its test.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Grpc.Net.Client;
using MediaNode.Tests.Support;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using TelreLia.MediaNode.Host;
using TelreLia.MediaNode.Osc;
using TelreLia.MediaNode.Protocol;
using Xunit;

namespace MediaNode.Tests;

/// <summary>The HTTP+JSON, gRPC and OSC control planes of an engine started as the README says.</summary>
public sealed class ControlPlaneTests
{
    /// <summary>
    /// Upper bound for waiting on the engine's start line and on status polls; OSC sends get no
    /// reply, so their effect can only be seen by polling.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Two sources and one inspect sink, where out-0 takes video from in-0 and audio from in-1. The
    /// generatorId is stamped into the pattern's frames, so a distinct id per test lets inspect
    /// prove which generator reached the sink.
    /// </summary>
    private static object PatternGraph(string generatorId) => new
    {
        sources = new object[]
        {
            new { id = "in-0", kind = "test-pattern", generatorId, width = 640, height = 360 },
            new { id = "in-1", kind = "test-tone" },
        },
        sinks = new object[] { new { id = "out-0", kind = "inspect" } },
        routes = new object[] { new { outputId = "out-0", videoInputId = "in-0", audioInputId = "in-1" } },
    };

    [Fact]
    public async Task HttpEditsTheGraphAndReportsIt()
    {
        await using var e = await EngineProcess.StartAsync();
        Assert.Equal(HttpStatusCode.OK, (await e.PostJsonAsync("/v1/graph", PatternGraph("gen-http"))).Status);
        // Requests 99 of each; the asserts show the layout is capped at 32 inputs and 16 outputs
        // rather than rejected.
        var (_, layout) = await e.PostJsonAsync("/v1/layout", new { inputSlots = 99, outputSlots = 99 });
        Assert.Equal(32, (int)layout!["inputSlots"]!);
        Assert.Equal(16, (int)layout["outputSlots"]!);
        Assert.Equal(true, (bool?)(await e.PostJsonAsync("/v1/sources", new { id = "in-2", kind = "test-pattern", generatorId = "gen-2" })).Body!["isOpen"]);
        Assert.Equal(true, (bool?)(await e.PostJsonAsync("/v1/sinks", new { id = "out-1", kind = "inspect" })).Body!["isOpen"]);
        Assert.Equal(HttpStatusCode.OK, (await e.PostJsonAsync("/v1/routes", new { outputId = "out-1", videoInputId = "in-2" })).Status);
        // Frames move only when the graph ticks here, so the inspect checks below come after three
        // explicit ticks and the reply echoes the count.
        Assert.Equal(3, (int)(await e.PostJsonAsync("/v1/tick", new { count = 3 })).Body!["ticks"]!);

        var inspect = await e.GetJsonAsync("/v1/inspect/out-0");
        // The producer name equals the generatorId given to in-0, which shows the route from
        // PatternGraph delivered that source's frames to out-0.
        Assert.Equal("gen-http", (string?)inspect["producer"]);
        Assert.True((bool)inspect["hasAudio"]!);
        // in-2 was added and routed on its own after the whole-graph apply, so its generatorId
        // reaching out-1 shows that single edits add to the graph.
        Assert.Equal("gen-2", (string?)(await e.GetJsonAsync("/v1/inspect/out-1"))["producer"]);
        Assert.NotEmpty((await e.GetJsonAsync("/v1/levels"))["sources"]!.AsArray());

        var res = await e.GetJsonAsync("/v1/health/resources");
        // All three process figures must be positive in one check, so a zero pid, working set or
        // thread count fails the test.
        Assert.True((int)res["process"]!["pid"]! > 0 && (long)res["process"]!["workingSetBytes"]! > 0 && (int)res["process"]!["threadCount"]! > 0);

        // Stop and start toggle isOpen while the sink stays listed in status; only the DELETE
        // below takes it out of the list.
        Assert.Equal(HttpStatusCode.OK, (await e.PostJsonAsync("/v1/slots/out-1/stop", null)).Status);
        Assert.Equal(false, (bool?)EngineProcess.Slot(await e.GetJsonAsync("/v1/status"), "sinks", "out-1")!["isOpen"]);
        Assert.Equal(HttpStatusCode.OK, (await e.PostJsonAsync("/v1/slots/out-1/start", null)).Status);
        Assert.Equal(true, (bool?)EngineProcess.Slot(await e.GetJsonAsync("/v1/status"), "sinks", "out-1")!["isOpen"]);
        // Unknown slot ids answer 404 for both start and stop.
        Assert.Equal(HttpStatusCode.NotFound, (await e.PostJsonAsync("/v1/slots/nope/start", null)).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await e.PostJsonAsync("/v1/slots/nope/stop", null)).Status);
        (await e.Http.DeleteAsync("/v1/slots/out-1")).EnsureSuccessStatusCode();
        var status = await e.GetJsonAsync("/v1/status");
        Assert.Null(EngineProcess.Slot(status, "sinks", "out-1"));
        // A test-pattern source reports no PTZ support in status.
        Assert.Equal(false, (bool?)EngineProcess.Slot(status, "sources", "in-0")!["ptzSupported"]);
    }

    [Fact]
    public async Task ThumbnailsShowThePattern()
    {
        await using var e = await EngineProcess.StartAsync();
        await e.PostJsonAsync("/v1/graph", PatternGraph("gen-thumb"));
        await e.PostJsonAsync("/v1/tick", new { count = 2 });
        // The source thumbnail uses the default format and the sink thumbnail asks for PNG, so the
        // expected media type is picked from the path's suffix: JPEG for the first, PNG for the
        // second.
        foreach (var path in new[] { "/v1/sources/in-0/thumb?maxWidth=350", "/v1/sinks/out-0/thumb?maxWidth=350&format=png" })
        {
            using var resp = await e.Http.GetAsync(path);
            resp.EnsureSuccessStatusCode();
            Assert.Equal(path.EndsWith("png") ? "image/png" : "image/jpeg", resp.Content.Headers.ContentType!.MediaType);
            AssertBars(await resp.Content.ReadAsByteArrayAsync());
        }
        // With format=json the picture comes back as base64 text in the "jpeg" field, and it is
        // checked for the same bars.
        var json = await e.GetJsonAsync("/v1/sources/in-0/thumb?maxWidth=350&format=json");
        AssertBars(Convert.FromBase64String((string)json["jpeg"]!));
        // Unknown source and sink ids answer 404 rather than an empty image.
        Assert.Equal(HttpStatusCode.NotFound, (await e.Http.GetAsync("/v1/sources/nope/thumb")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await e.Http.GetAsync("/v1/sinks/nope/thumb")).StatusCode);
    }

    /// <summary>The seven 75% SMPTE bars across the top two thirds, scaled to 350 px wide.</summary>
    private static void AssertBars(byte[] encoded)
    {
        // The width must equal the maxWidth the callers asked for, 350.
        using var img = Image.Load<Rgb24>(encoded);
        Assert.Equal(350, img.Width);
        (int R, int G, int B)[] bars = [(191, 191, 191), (191, 191, 0), (0, 191, 191), (0, 191, 0), (191, 0, 191), (191, 0, 0), (0, 0, 191)];
        for (var i = 0; i < 7; i++)
        {
            // Samples the centre of bar i at one third of the height, inside the top two thirds.
            // For example, i = 0 gives x = 350 * 1 / 14 = 25, and i = 6 gives x = 350 * 13 / 14 =
            // 325.
            var px = img[img.Width * (2 * i + 1) / 14, img.Height / 3];
            // The summed channel error must stay under 60, which allows for JPEG and scaling drift
            // while still telling the bars apart.
            Assert.True(Math.Abs(px.R - bars[i].R) + Math.Abs(px.G - bars[i].G) + Math.Abs(px.B - bars[i].B) < 60, $"bar {i}: {px}");
        }
    }

    [Fact]
    public async Task HttpCatalogListsRingsAndPtzAnswer()
    {
        // Covers the read-only catalog endpoints, frame rings and the PTZ answers for a known and
        // an unknown source.
        await using var e = await EngineProcess.StartAsync();
        // A stored (disabled) aes67 sink is listed without opening the network.
        await e.PostJsonAsync("/v1/graph", new
        {
            sources = new object[] { new { id = "in-0", kind = "test-pattern" } },
            sinks = new object[] { new { id = "out-2", kind = "aes67", label = "Mix", multicastAddress = "239.69.83.70", port = 5010, enabled = false } },
        });
        Assert.NotNull((await e.GetJsonAsync("/v1/gpu-share/sources"))["items"]);
        // The aes67 sink is found by its label. It reports 24-bit depth, and its transport is
        // built from the multicast address and port given in the definition.
        var stream = (await e.GetJsonAsync("/v1/aes67/streams"))["streams"]!.AsArray().First(s => (string?)s!["name"] == "Mix")!;
        Assert.Equal(24, (int)stream["bitDepth"]!);
        Assert.Equal("rtp://239.69.83.70:5010", (string?)stream["transport"]);

        // The ring is asked for in-5, which the graph does not define. The header is 4096 bytes
        // and each slot is 64 * 36 * 4 = 9216 bytes, so the file length must be 4096 + slotCount *
        // 9216.
        var (_, ring) = await e.PostJsonAsync("/v1/rings", new { sourceId = "in-5", width = 64, height = 36, fps = 30 });
        Assert.Equal(4096, (int)ring!["headerBytes"]!);
        Assert.Equal(64 * 36 * 4, (int)ring["slotBytes"]!);
        Assert.Equal(4096 + (long)ring["slotCount"]! * 64 * 36 * 4, new FileInfo((string)ring["path"]!).Length);

        // A known source without PTZ answers ok with ptzSupported false. An unknown id answers ok
        // false with an error containing "not found".
        var ptz = await e.GetJsonAsync("/v1/ptz/in-0");
        Assert.True((bool)ptz["ok"]! && !(bool)ptz["ptzSupported"]!);
        var unknown = await e.GetJsonAsync("/v1/ptz/nope");
        Assert.False((bool)unknown["ok"]!);
        Assert.Contains("not found", (string?)unknown["error"]);
        var catalog = await e.GetJsonAsync("/v1/catalog");
        Assert.Contains(catalog["sources"]!.AsArray(), k => k!.ToJsonString().Contains("test-pattern"));
    }

    [Fact]
    public async Task SecondEngineOnTheSamePortExitsWithTheAddressInUseMessage()
    {
        await using var first = await EngineProcess.StartAsync();
        var dir = EngineProcess.NewTempDir();
        // RunAsync runs the second engine until it exits. It gets its own socket path and data
        // dir, so the HTTP port is the only thing that clashes.
        var (code, _, stderr) = await EngineProcess.RunAsync(new[]
        {
            "--listen", $"http://127.0.0.1:{first.HttpPort}", "--unix-socket", Path.Combine(dir, "g.sock"), "--data-dir", dir,
        });
        // Exit code 1 plus the exact ListenConflict.HttpMessage text for that address.
        Assert.Equal(1, code);
        Assert.Contains(ListenConflict.HttpMessage($"http://127.0.0.1:{first.HttpPort}"), stderr);
    }

    [Fact]
    public void AddressInUseIsFoundInsideWrappersOnly()
    {
        // The address-in-use SocketException is found two levels down, inside an
        // AggregateException that also holds an unrelated exception. A SocketException with a
        // different error code does not count.
        var inUse = new SocketException((int)SocketError.AddressAlreadyInUse);
        Assert.True(ListenConflict.IsAddressInUse(new InvalidOperationException("bind", new AggregateException(new Exception("x"), inUse))));
        Assert.False(ListenConflict.IsAddressInUse(new InvalidOperationException("bind", new SocketException((int)SocketError.AccessDenied))));
    }

    [Fact]
    public async Task GrpcOverTheUnixSocketAnswers()
    {
        await using var e = await EngineProcess.StartAsync();
        // The channel goes over the engine's Unix socket.
        using var channel = e.OpenGrpcChannel();
        var c = new MediaNodeControl.MediaNodeControlClient(channel);

        // An unknown kind comes back as Ok false with the kind named in Error, not as an RPC
        // failure.
        var bad = await c.ApplyGraphAsync(new GraphConfig { Sources = { new SourceConfig { Id = "in-0", Kind = "no-such-kind" } } });
        Assert.False(bad.Ok);
        Assert.Contains("no-such-kind", bad.Error);
        // Applies a graph holding only slot counts; status later reports the 4 input slots.
        Assert.True((await c.ApplyGraphAsync(new GraphConfig { InputSlots = 4, OutputSlots = 2 })).Ok);
        Assert.True((await c.UpsertSourceAsync(new SourceConfig { Id = "in-0", Kind = "test-pattern", GeneratorId = "gen-grpc" })).Open);
        Assert.True((await c.UpsertSinkAsync(new SinkConfig { Id = "out-0", Kind = "inspect" })).Open);
        await c.SetRouteAsync(new RouteConfig { OutputId = "out-0", VideoInputId = "in-0" });
        // Ticked echoes the requested count, and the tick moves the frame that Inspect then reads.
        Assert.Equal(2, (await c.TickAsync(new TickRequest { Count = 2 })).Ticked);
        var inspect = await c.InspectAsync(new InspectRequest { SinkId = "out-0" });
        Assert.True(inspect.HasVideo);
        Assert.Equal("gen-grpc", inspect.GeneratorId);

        var status = await c.GetStatusAsync(new StatusRequest());
        Assert.Equal(4, status.InputSlots);
        Assert.Contains(status.Routes, r => r.OutputId == "out-0" && r.VideoInputId == "in-0");
        // SlotBytes is 32 * 16 * 4 = 2048, and the ring's backing file exists at the returned
        // path.
        var ring = await c.OpenFrameRingAsync(new FrameRingRequest { SourceId = "in-3", Width = 32, Height = 16, Fps = 30 });
        Assert.Equal(32 * 16 * 4, ring.SlotBytes);
        Assert.True(File.Exists(ring.Path));
        var ptz = await c.PtzControlAsync(new PtzRequest { SourceId = "nope", Pan = 0.1f });
        Assert.False(ptz.Ok);
        Assert.NotEmpty(ptz.Error);

        // After RemoveSlot, status no longer lists out-0 among the sinks.
        Assert.True((await c.RemoveSlotAsync(new SlotId { Id = "out-0" })).Ok);
        Assert.DoesNotContain((await c.GetStatusAsync(new StatusRequest())).Sinks, s => s.Id == "out-0");
        Assert.Contains((await c.GetCatalogAsync(new CatalogRequest())).Sources, k => k.ToString().Contains("test-pattern"));
    }

    /// <summary>Arguments other than int, float, string and bool go out as their text, so later ones stay in step.</summary>
    [Fact]
    public void OscMessageWritesOtherArgumentsAsText()
    {
        // The arguments are 1.5, which is a double rather than a float, 7 as a long, null, and 3
        // as an int. They parse back as "1.5", "7", an empty string and 3, so the trailing int
        // still lines up.
        var back = OscMessage.Parse(new OscMessage("/x", 1.5, 7L, null!, 3).ToBytes())!;
        Assert.Equal(new object[] { "1.5", "7", "", 3 }, back.Arguments.ToArray());
    }

    /// <summary>Without a Unix socket, gRPC answers at the TCP address the start line gives, beside HTTP/1 JSON.</summary>
    [Fact]
    public async Task GrpcWithoutAUnixSocketAnswersAtTheAdvertisedAddress()
    {
        await using var e = await EngineProcess.StartAsync(unixSocket: false);
        // The start line lists the endpoints as space-separated key=value words, and the text
        // after "grpc=" is the TCP gRPC address.
        var line = await e.WaitForLineAsync(l => l.StartsWith("medianode-engine listen", StringComparison.Ordinal), Wait);
        var grpc = line.Split(' ').Single(w => w.StartsWith("grpc=", StringComparison.Ordinal))["grpc=".Length..];
        Assert.StartsWith("http://127.0.0.1:", grpc);
        using var channel = GrpcChannel.ForAddress(grpc);
        var status = await new MediaNodeControl.MediaNodeControlClient(channel).GetStatusAsync(new StatusRequest());
        // Status over gRPC reports the same address it was reached at, and HTTP JSON answers on
        // the same engine.
        Assert.Equal(grpc, status.GrpcListen);
        Assert.True((bool)(await e.GetJsonAsync("/v1/status"))["ok"]!);
    }

    [Fact]
    public async Task OscDrivesTheGraphAndEndpointsAreAdvertised()
    {
        // Covers the advertised endpoints and then drives the graph step by step with OSC
        // messages.
        var dataDir = EngineProcess.NewTempDir();
        var oscPort = EngineProcess.FreeUdpPort();
        // A private temp dir keeps other engines from rewriting this engine's endpoint file.
        await using var e = await EngineProcess.StartAsync(new[] { "--osc", "--osc-port", oscPort.ToString() },
            new Dictionary<string, string> { ["TMPDIR"] = dataDir }, dataDir);
        // The start line names the HTTP URL, the Unix socket used for gRPC, and the OSC UDP
        // address.
        var line = await e.WaitForLineAsync(l => l.StartsWith("medianode-engine listen", StringComparison.Ordinal), Wait);
        var osc = $"udp://127.0.0.1:{oscPort}";
        Assert.Contains($"http=http://127.0.0.1:{e.HttpPort}", line);
        Assert.Contains($"grpc={e.UnixSocket}", line);
        Assert.Contains($"osc={osc}", line);
        // Because TMPDIR points at dataDir, the endpoint file is written under dataDir, and it
        // must repeat the same three endpoints.
        var endpoints = JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(dataDir, "jalrolor", "engine.json")))!;
        Assert.Equal(osc, (string?)endpoints["osc"]);
        Assert.Equal(e.UnixSocket, (string?)endpoints["grpc"]);
        Assert.Contains(e.HttpPort.ToString(), (string?)endpoints["http"]);
        var first = await e.GetJsonAsync("/v1/status");
        Assert.Equal(oscPort, (int)first["oscPort"]!);
        Assert.Equal(osc, (string?)first["osc"]);

        using var udp = new UdpClient();
        udp.Connect(IPAddress.Loopback, oscPort);
        // Sends one OSC datagram, then polls status until the predicate holds; the address becomes
        // the timeout message. Waiting after each send keeps the steps in order, since UDP gives
        // no acknowledgement.
        async Task Send(string address, Func<JsonNode, bool> until, params object[] args)
        {
            await udp.SendAsync(new OscMessage(address, args).ToBytes());
            await e.WaitUntilAsync(async () => until(await e.GetJsonAsync("/v1/status")), Wait, address);
        }
        // The route for out-0 from a status document, or null while none exists.
        JsonNode? Route(JsonNode s) => s["routes"]!.AsArray().FirstOrDefault(r => (string?)r!["outputId"] == "out-0");

        // The arguments 4 and 2 set the input and output slot counts.
        await Send("/medianode/layout", s => (int)s["inputSlots"]! == 4 && (int)s["outputSlots"]! == 2, 4, 2);
        // The kind can be given as an argument, as here, or as the last path segment, as on the
        // next line.
        await Send("/medianode/slots/in-0/kind", s => EngineProcess.Slot(s, "sources", "in-0")?["isOpen"]?.GetValue<bool>() == true, "test-pattern");
        await Send("/medianode/slots/in-1/kind/test-tone", s => EngineProcess.Slot(s, "sources", "in-1") is not null);
        await Send("/medianode/slots/out-0/kind", s => EngineProcess.Slot(s, "sinks", "out-0")?["isOpen"]?.GetValue<bool>() == true, "inspect");
        // Route, audio and video edits show up on out-0's route in status; the video form taking
        // the input id in the path switches video to in-1.
        await Send("/medianode/slots/out-0/route", s => (string?)Route(s)?["videoInputId"] == "in-0", "in-0");
        await Send("/medianode/slots/out-0/audio", s => (string?)Route(s)?["audioInputId"] == "in-1", "in-1");
        await Send("/medianode/slots/out-0/video/in-1", s => (string?)Route(s)?["videoInputId"] == "in-1");
        // The live sink's label shows only when the rename replaced the running sink.
        await Send("/medianode/slots/out-0/label", s => (string?)EngineProcess.Slot(s, "sinks", "out-0")?["label"] == "Program", "Program");
        await Send("/medianode/slots/out-0/stop", s => EngineProcess.Slot(s, "sinks", "out-0")?["isOpen"]?.GetValue<bool>() == false);
        await Send("/medianode/slots/out-0/start", s => EngineProcess.Slot(s, "sinks", "out-0")?["isOpen"]?.GetValue<bool>() == true);
        // The argument 100 shows up as videoDelayMs on the sink.
        await Send("/medianode/slots/out-0/video-delay", s => (int?)EngineProcess.Slot(s, "sinks", "out-0")?["videoDelayMs"] == 100, 100);
    }
}
