using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using MediaNode.Tests.Support;
using TelreLia.Io.Media.Senders;
using TelreLia.MediaNode.Osc;
using TelreLia.MediaNode.Protocol;
using Xunit;

namespace MediaNode.Tests;

/// <summary>
/// NDI send, discovery, receive, stats and PTZ through the engine, against the stand-in NDI
/// runtime and PTZ camera that test.sh builds into stubs/ndi/out. Each test has its own registry
/// folder, so engines running side by side never see each other's sources.
/// </summary>
public sealed class NdiTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>The folder stubs/ndi/build.sh (run by ./test.sh) builds the stand-in runtime into.</summary>
    private static string StubDir => Path.GetDirectoryName(EngineProcess.RepoFile("stubs", "ndi", "out", "libndi.so.6"))!;

    private static Dictionary<string, string> Env(string registry, string runtimeDir) => new()
    {
        ["NDI_STUB_REGISTRY"] = registry,
        ["NDI_RUNTIME_DIR_V6"] = runtimeDir,
        ["NDI_RUNTIME_DIR_V5"] = "",
    };

    [Fact]
    public async Task SinkIsDiscoveredAndReceivedWithPatternToneAndRisingStats()
    {
        await using var e = await EngineProcess.StartAsync(env: Env(EngineProcess.NewTempDir("ndi-reg"), StubDir));
        await e.PostJsonAsync("/v1/graph", new
        {
            sources = new object[]
            {
                new { id = "pat", kind = "test-pattern", generatorId = "gen-a" },
                new { id = "tone", kind = "test-tone" },
                new { id = "lost", kind = "ndi", name = "Nobody" },
            },
            sinks = new[] { new { id = "cam", kind = "ndi", name = "Cam A" } },
            routes = new[] { new { outputId = "cam", videoInputId = "pat", audioInputId = "tone" } },
        });

        var found = await e.GetJsonAsync("/v1/ndi/sources?waitMs=5000");
        Assert.True((bool)found["available"]!, found.ToJsonString());
        var full = (string?)found["sources"]!.AsArray().Single()!["name"];
        Assert.EndsWith("(Cam A)", full);
        using (var channel = e.OpenGrpcChannel())
        {
            var list = await new MediaNodeControl.MediaNodeControlClient(channel)
                .ListNdiSourcesAsync(new ListNdiSourcesRequest { WaitMs = 2000 });
            Assert.True(list.Available);
            Assert.Contains(list.Sources, s => s.Name == full && s.UrlAddress.StartsWith("127.0.0.1:", StringComparison.Ordinal));
        }

        // The short name resolves to "HOST (Cam A)" through discovery.
        await e.PostJsonAsync("/v1/sources", new { id = "rx", kind = "ndi", name = "Cam A" });
        await e.PostJsonAsync("/v1/sinks", new { id = "mon", kind = "inspect" });
        await e.PostJsonAsync("/v1/routes", new { outputId = "mon", videoInputId = "rx", audioInputId = "rx" });
        await e.WaitUntilAsync(async () =>
        {
            var r = await e.GetJsonAsync("/v1/inspect/mon");
            return (string?)r["producer"] == "gen-a" && (bool)r["hasAudio"]! && (double)r["audioPeak"]! > 0.01;
        }, Wait, "the NDI source to carry the pattern and the tone");

        var before = (long)(await e.GetJsonAsync("/v1/sources/rx/recv-stats"))["videoFramesTotal"]!;
        await e.WaitUntilAsync(async () =>
        {
            var s = await e.GetJsonAsync("/v1/sources/rx/recv-stats");
            return (long)s["videoFramesTotal"]! > before && (long)s["audioFramesTotal"]! > 0 && (int)s["connections"]! == 1;
        }, Wait, "rising receive stats");

        // A name nobody sends reports an error on its slot instead of failing the graph.
        await e.WaitUntilAsync(async () =>
            ((string?)EngineProcess.Slot(await e.GetJsonAsync("/v1/status"), "sources", "lost")?["error"])?.Contains("not found") == true,
            Wait, "the unresolved source's error");
    }

    [Fact]
    public async Task PtzCameraIsDrivenOverHttpAndOsc()
    {
        var registry = EngineProcess.NewTempDir("ndi-reg");
        var dataDir = EngineProcess.NewTempDir();
        // The runtime is found in <data-dir>/ndi here, with the environment override empty.
        Directory.CreateDirectory(Path.Combine(dataDir, "ndi"));
        File.Copy(Path.Combine(StubDir, "libndi.so.6"), Path.Combine(dataDir, "ndi", "libndi.so.6"));
        var printed = new List<string>();
        var psi = new ProcessStartInfo(Path.Combine(StubDir, "ndi-ptz-camera")) { RedirectStandardOutput = true };
        psi.ArgumentList.Add("PTZ Cam");
        psi.Environment["NDI_STUB_REGISTRY"] = registry;
        using var camera = Process.Start(psi)!;
        camera.OutputDataReceived += (_, l) => { if (l.Data is not null) lock (printed) printed.Add(l.Data); };
        camera.BeginOutputReadLine();
        try
        {
            var oscPort = EngineProcess.FreeUdpPort();
            await using var e = await EngineProcess.StartAsync(new[] { "--osc", "--osc-port", oscPort.ToString() },
                Env(registry, ""), dataDir);
            await e.PostJsonAsync("/v1/sources", new { id = "cam", kind = "ndi", name = "PTZ Cam" });
            await e.WaitUntilAsync(async () =>
                EngineProcess.Slot(await e.GetJsonAsync("/v1/status"), "sources", "cam")?["ptzSupported"]?.GetValue<bool>() == true,
                Wait, "ptzSupported");

            async Task Printed(string text) => await e.WaitUntilAsync(() =>
            {
                lock (printed) return Task.FromResult(printed.Any(l => l.Contains(text, StringComparison.Ordinal)));
            }, Wait, $"the camera to print {text}");

            var (_, body) = await e.PostJsonAsync("/v1/sources/cam/ptz", new { pan = 0.5, tilt = -0.25, zoom = 0.75, useSpeed = true });
            Assert.True((bool)body!["ok"]!, body.ToJsonString());
            await Printed("pan_speed=\"0.500000\" tilt_speed=\"-0.250000\"");
            await Printed("zoom_speed=\"0.750000\"");
            await e.PostJsonAsync("/v1/sources/cam/ptz", new { pan = -1, tilt = 1, zoom = 0.5, useSpeed = false });
            await Printed("<ntk_ptz_pan_tilt pan=\"-1.000000\" tilt=\"1.000000\"/>");
            await Printed("<ntk_ptz_zoom zoom=\"0.500000\"/>");

            // The OSC nudge flips the pan sign: left is a positive pan speed on the camera.
            using var udp = new UdpClient();
            udp.Connect(IPAddress.Loopback, oscPort);
            await udp.SendAsync(new OscMessage("/medianode/slots/cam/ptz/nudge", "left").ToBytes());
            await Printed("pan_speed=\"0.200000\" tilt_speed=\"0.000000\"");
        }
        finally
        {
            camera.Kill();
            await camera.WaitForExitAsync();
        }
    }

    [Fact]
    public async Task WithoutTheRuntimeCatalogSaysMissing()
    {
        await using var e = await EngineProcess.StartAsync(env: Env(EngineProcess.NewTempDir("ndi-reg"), ""));
        var catalog = await e.GetJsonAsync("/v1/catalog");
        foreach (var list in new[] { "sources", "sinks" })
        {
            var ndi = catalog[list]!.AsArray().Single(x => (string?)x!["kind"] == "ndi")!;
            Assert.False((bool)ndi["available"]!);
            Assert.Equal(NdiBinaryProvider.MissingMessage(), (string?)ndi["unavailableReason"]);
        }
    }

    [Fact]
    public async Task WithoutTheRuntimeSlotsAndDiscoveryShowTheError()
    {
        await using var e = await EngineProcess.StartAsync(env: Env(EngineProcess.NewTempDir("ndi-reg"), ""));
        var (status, body) = await e.PostJsonAsync("/v1/sources", new { id = "rx", kind = "ndi", name = "Cam A" });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.False((bool)body!["isOpen"]!);
        Assert.Equal(NdiBinaryProvider.MissingMessage(), (string?)body["error"]);
        var found = await e.GetJsonAsync("/v1/ndi/sources?waitMs=0");
        Assert.False((bool)found["available"]!);
        Assert.Equal(NdiBinaryProvider.MissingMessage(), (string?)found["error"]);
        var (_, sink) = await e.PostJsonAsync("/v1/sinks", new { id = "out", kind = "ndi", name = "Cam A" });
        Assert.Equal(NdiBinaryProvider.MissingMessage(), (string?)sink!["error"]);
    }
}
