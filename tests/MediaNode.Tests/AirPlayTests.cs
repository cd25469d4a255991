/*
 * Runs AirPlay receive and send through a live engine, using sidecar programs linked from
 * stubs/airplay or written on the spot. It checks discovery over HTTP and gRPC, audio levels at
 * inspect sinks, and a mirrored image. It also checks the catalog when a program is absent, a
 * version probe that hangs, and the sample alignment of a receiver's raw output. StandIns decides
 * which sidecars the engine can find; each test then adds sources, sinks and routes and polls with
 * WaitUntilAsync. The last two tests write their own executable scripts: one is named through an
 * environment setting, and the other is placed in a data folder handed straight to the receive
 * source.
 */
using System.Text.Json.Nodes;
using MediaNode.Tests.Support;
using TelreLia.Io.Audio.Aes67;
using TelreLia.MediaNode.AirPlay;
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Protocol;
using TelreLia.MediaNode.Sources;
using Xunit;

namespace MediaNode.Tests;

/// <summary>
/// AirPlay send, receive and discovery through the engine, with the sidecar stand-ins of
/// stubs/airplay found through EVLAVEL_AIRPLAY_DIR. The test command runs these in an isolated
/// network namespace, so their mDNS stays on loopback.
/// </summary>
public sealed class AirPlayTests
{
    /// <summary>
    /// One timeout shared by every wait for discovery and for audio.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>A folder holding links to only the named stand-ins, for EVLAVEL_AIRPLAY_DIR.</summary>
    private static Dictionary<string, string> StandIns(params string[] names)
    {
        // Each call makes a fresh folder, and linking only the named programs makes the others
        // absent, as the sender-missing test does with raop_play.
        var dir = EngineProcess.NewTempDir("airplay");
        foreach (var name in names)
            File.CreateSymbolicLink(Path.Combine(dir, name), EngineProcess.RepoFile("stubs", "airplay", name));
        // Returned as the environment for EngineProcess.StartAsync.
        return new() { [AirPlayBinaryProvider.AirPlayDirEnv] = dir };
    }

    private static async Task<JsonNode?> FindDeviceAsync(EngineProcess engine, string name)
    {
        // waitMs lets discovery browse for 1.5 s per listing; FirstOrDefault yields null while the
        // name is not yet listed.
        var list = await engine.GetJsonAsync("/v1/airplay/devices?waitMs=1500");
        return list["devices"]!.AsArray().FirstOrDefault(d => (string?)d!["name"] == name);
    }

    private static async Task<double> PeakAsync(EngineProcess engine, string sinkId) =>
        (double)(await engine.GetJsonAsync($"/v1/inspect/{sinkId}"))["audioPeak"]!;

    [Fact]
    public async Task ShairportReceiver_IsDiscovered_AndLoopsToneBackAtItsLevel()
    {
        // Both the receive program and the send program are present.
        await using var engine = await EngineProcess.StartAsync(env: StandIns("shairport-sync", "raop_play"));
        // Random names keep runs apart on mDNS. The slices keep "Kitchen " plus 8 hex digits (16
        // characters) and "Den " plus 8 hex digits (12 characters).
        var byAddr = $"Kitchen {Guid.NewGuid():N}"[..16];
        var byName = $"Den {Guid.NewGuid():N}"[..12];
        foreach (var (id, name) in new[] { ("rx-a", byAddr), ("rx-b", byName) })
        {
            var (_, src) = await engine.PostJsonAsync("/v1/sources", new { id, kind = "airplay", name });
            Assert.True((bool)src!["isOpen"]!, src.ToJsonString());
        }

        JsonNode? device = null;
        // The lambda reassigns device on every try, so after the wait it holds the byAddr entry;
        // the && looks up byName only once byAddr has been found.
        await engine.WaitUntilAsync(async () => (device = await FindDeviceAsync(engine, byAddr)) is not null
                                                && await FindDeviceAsync(engine, byName) is not null, Wait, "both receivers listed");
        Assert.Equal("127.0.0.1", (string?)device!["host"]);
        Assert.Equal("raop", (string?)device["service"]);
        var port = (int)device["port"]!;
        Assert.True(port > 0);

        using var grpc = engine.OpenGrpcChannel();
        // gRPC must report the same name, host, port and service as the HTTP list.
        var listed = await new MediaNodeControl.MediaNodeControlClient(grpc)
            .ListAirPlayDevicesAsync(new ListAirPlayDevicesRequest { WaitMs = 1500 });
        Assert.True(listed.Available);
        Assert.Contains(listed.Devices, d => d.Name == byAddr && d.Host == "127.0.0.1" && d.Port == port && d.Service == "raop");

        await engine.PostJsonAsync("/v1/sources", new { id = "tone", kind = "test-tone" });
        // tx-a addresses rx-a by the host:port just discovered, and tx-b addresses rx-b by name.
        // Each receiver feeds its own inspect sink, so each way of addressing is checked on its
        // own.
        foreach (var (sink, target, rx) in new[] { ("tx-a", $"127.0.0.1:{port}", "rx-a"), ("tx-b", byName, "rx-b") })
        {
            var (_, opened) = await engine.PostJsonAsync("/v1/sinks", new { id = sink, kind = "airplay", deviceName = target });
            Assert.True((bool)opened!["isOpen"]!, opened.ToJsonString());
            await engine.PostJsonAsync("/v1/routes", new { outputId = sink, audioInputId = "tone" });
            await engine.PostJsonAsync("/v1/sinks", new { id = "in-" + rx, kind = "inspect" });
            await engine.PostJsonAsync("/v1/routes", new { outputId = "in-" + rx, audioInputId = rx });
        }

        // The tone's amplitude is 0.25; it crosses 48→44.1 kHz, s16, and 44.1→48 kHz on the way.
        foreach (var rx in new[] { "in-rx-a", "in-rx-b" })
            await engine.WaitUntilAsync(async () => await PeakAsync(engine, rx) is > 0.22 and < 0.28, Wait, $"tone at {rx}");
    }

    [Fact]
    public async Task UxPlayReceiver_YieldsTheMirroredImageAndTone()
    {
        await using var engine = await EngineProcess.StartAsync(env: StandIns("uxplay"));
        // "Screen " plus 8 hex digits gives 15 characters.
        var name = $"Screen {Guid.NewGuid():N}"[..15];
        var (_, src) = await engine.PostJsonAsync("/v1/sources", new { id = "rx", kind = "airplay", name, width = 320, height = 180 });
        Assert.True((bool)src!["isOpen"]!, src.ToJsonString());
        await engine.PostJsonAsync("/v1/sinks", new { id = "out", kind = "inspect" });
        // One route carries both video and audio from the receiver.
        await engine.PostJsonAsync("/v1/routes", new { outputId = "out", videoInputId = "rx", audioInputId = "rx" });

        JsonNode? device = null;
        await engine.WaitUntilAsync(async () => (device = await FindDeviceAsync(engine, name)) is not null, Wait, "receiver listed");
        // This receiver is listed with service "airplay", unlike the "raop" of the audio-only
        // receiver above.
        Assert.Equal("airplay", (string?)device!["service"]);
        // The stand-in's tone is ffmpeg's sine at its default amplitude of 1/8, spread from mono to
        // stereo at -3 dB: about 0.088.
        await engine.WaitUntilAsync(async () => (bool)(await engine.GetJsonAsync("/v1/inspect/out"))["hasVideo"]!
                                                && await PeakAsync(engine, "out") is > 0.08 and < 0.1, Wait, "video and tone");

        // The test image is colour bars and gradients: its grey levels spread widely, unlike a
        // blank or garbled frame.
        var png = Path.Combine(engine.DataDir, "thumb.png");
        await File.WriteAllBytesAsync(png, await engine.Http.GetByteArrayAsync("/v1/sources/rx/thumb?format=png"));
        // ffmpeg turns the PNG into raw 8-bit grey on standard output, one byte per pixel.
        var psi = new System.Diagnostics.ProcessStartInfo("ffmpeg", ["-v", "error", "-i", png, "-f", "rawvideo", "-pix_fmt", "gray", "-"])
        { RedirectStandardOutput = true };
        using var ffmpeg = System.Diagnostics.Process.Start(psi)!;
        var gray = new MemoryStream();
        await ffmpeg.StandardOutput.BaseStream.CopyToAsync(gray);
        await ffmpeg.WaitForExitAsync();
        // More than 64 of the 256 possible grey levels must appear.
        Assert.True(gray.ToArray().Distinct().Count() > 64, "thumbnail shows no image");
    }

    [Fact]
    public async Task WithoutSender_SinkReportsMissing_AndCatalogShowsBothDirections()
    {
        // Only the receive program exists, so receiving is available and sending is not.
        await using var engine = await EngineProcess.StartAsync(env: StandIns("shairport-sync"));
        var (_, sink) = await engine.PostJsonAsync("/v1/sinks", new { id = "tx", kind = "airplay", deviceName = "127.0.0.1:5000" });
        // Opening fails, and the error is the provider's send-missing text, the same text the
        // catalog reports below.
        Assert.False((bool)sink!["isOpen"]!);
        Assert.Equal(AirPlayBinaryProvider.SendMissingMessage(), (string?)sink["error"]);

        var catalog = await engine.GetJsonAsync("/v1/catalog");
        // Single requires exactly one airplay entry on each side.
        JsonNode Entry(string side) => catalog[side]!.AsArray().Single(e => (string?)e!["kind"] == "airplay")!;
        Assert.True((bool)Entry("sources")["available"]!);
        Assert.Equal("AirPlay (audio)", (string?)Entry("sources")["label"]);
        Assert.False((bool)Entry("sinks")["available"]!);
        Assert.Equal(AirPlayBinaryProvider.SendMissingMessage(), (string?)Entry("sinks")["unavailableReason"]);
    }

    /// <summary>A shairport-sync outside the bundle whose <c>-V</c> never ends is given up on, not waited for.</summary>
    [Fact]
    public async Task ShairportVersionProbe_ThatNeverEnds_IsGivenUp()
    {
        var exe = Path.Combine(EngineProcess.NewTempDir("airplay-probe"), "shairport-sync");
        // A shell script that only sleeps for 300 s, so its -V never answers.
        await File.WriteAllTextAsync(exe, "#!/bin/sh\nexec sleep 300\n");
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // ShairportEnv points the engine at this script.
        await using var engine = await EngineProcess.StartAsync(env: new Dictionary<string, string> { [AirPlayBinaryProvider.ShairportEnv] = exe });

        // The catalog must answer within 15 s, far short of the 300 s sleep, or WaitAsync throws a
        // TimeoutException; the hung probe leaves receiving unavailable.
        var catalog = await engine.GetJsonAsync("/v1/catalog").WaitAsync(TimeSpan.FromSeconds(15));
        Assert.False((bool)catalog["sources"]!.AsArray().Single(e => (string?)e!["kind"] == "airplay")!["available"]!);
    }

    [Fact]
    public async Task ShairportStdout_ReadsEndingMidSample_StayAligned()
    {
        // A receiver that writes constant stereo frames (L=+0.125, R=-0.125) in 4n+1-byte pieces,
        // so nearly every pipe read ends inside a sample.
        var dataDir = EngineProcess.NewTempDir("airplay-data");
        // The script goes in the airplay folder under dataDir, and the provider below is built on
        // that same dataDir.
        var exe = Path.Combine(dataDir, "airplay", "shairport-sync");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // Each write is 401 bytes of the repeating 4-byte frame, ending one byte past a frame
        // edge. Because at steps by 401 mod 4 = 1, the pieces still join into one unbroken byte
        // stream.
        await File.WriteAllTextAsync(exe, """
            #!/usr/bin/python3
            import sys, time
            data, at = bytes([0, 0x10, 0, 0xF0]) * 200, 0
            while True:
                sys.stdout.buffer.write(data[at:at + 401]); sys.stdout.buffer.flush(); time.sleep(0.005)
                at = (at + 401) % 4
            """);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        await using var source = new AirPlayReceiveSource(new SourceDefinition { Id = "rx", Kind = "airplay" },
            new AirPlayBinaryProvider(dataDir), null);
        await source.OpenAsync();
        Assert.True(source.IsOpen, source.Error);
        // 1.5 s allows up to about 300 writes at 5 ms apiece to arrive.
        await Task.Delay(1500);
        Assert.True(source.TryGetAudio(out var frame));
        // Every sample is checked, since a single byte of misalignment would turn these values
        // into different ones.
        for (var i = 0; i < frame!.Interleaved.Length; i++)
            Assert.Equal(i % 2 == 0 ? 0.125f : -0.125f, frame.Interleaved[i], 0.001f);
    }
}
