using System.Text.Json.Nodes;
using MediaNode.Tests.Support;
using Xunit;

namespace MediaNode.Tests;

/// <summary>
/// The local-audio source and sink and /v1/audio/devices, through PortAudio on the stand-in ALSA
/// device of stubs/alsa (playback written to a file, capture read from one).
/// </summary>
public sealed class LocalAudioTests
{
    private const string Device = "medianode_file";
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>The capture file must exist for the device to have inputs; an empty one is silence.</summary>
    private static Task<EngineProcess> StartWithStandInAsync(string dir)
    {
        var capture = Path.Combine(dir, "capture.raw");
        if (!File.Exists(capture))
            File.WriteAllBytes(capture, []);
        return EngineProcess.StartAsync(dataDir: dir, env: new Dictionary<string, string>
        {
            ["ALSA_CONFIG_PATH"] = EngineProcess.RepoFile("stubs", "alsa", "asound.conf"),
            ["MEDIANODE_ALSA_PLAYBACK"] = Path.Combine(dir, "playback.raw"),
            ["MEDIANODE_ALSA_CAPTURE"] = capture,
        });
    }

    private static Task<(System.Net.HttpStatusCode, JsonNode?)> ApplyAsync(EngineProcess e, object sources, object sinks, object routes) =>
        e.PostJsonAsync("/v1/graph", new { sources, sinks, routes });

    [Fact]
    public async Task DeviceList_ShowsStandInDevice_AndCatalogEntryIsAvailable()
    {
        await using var engine = await StartWithStandInAsync(EngineProcess.NewTempDir("la"));
        var list = await engine.GetJsonAsync("/v1/audio/devices");
        Assert.True(list["portAudioAvailable"]!.GetValue<bool>());
        var dev = list["devices"]!.AsArray().Single(d => d!["name"]!.GetValue<string>() == Device)!;
        Assert.True(dev["maxInputChannels"]!.GetValue<int>() >= 2);
        Assert.True(dev["maxOutputChannels"]!.GetValue<int>() >= 2);
        Assert.True(dev["defaultSampleRate"]!.GetValue<int>() > 0);

        var catalog = await engine.GetJsonAsync("/v1/catalog");
        foreach (var side in new[] { "sources", "sinks" })
        {
            var entry = catalog[side]!.AsArray().Single(x => x!["kind"]!.GetValue<string>() == "local-audio")!;
            Assert.True(entry["available"]!.GetValue<bool>());
            Assert.Null(entry["unavailableReason"]);
        }
    }

    /// <summary>
    /// A stereo tone played on a one-channel stream: the file holds the tone's level at its own
    /// frequency. Stereo samples read as mono would halve the frequency.
    /// </summary>
    [Fact]
    public async Task Playback_WritesToneToFile_MappedToStreamChannels()
    {
        var dir = EngineProcess.NewTempDir("la");
        await using var engine = await StartWithStandInAsync(dir);
        await ApplyAsync(engine,
            new[] { new { id = "in-0", kind = "test-tone", frequencyHz = 1000 } },
            new[] { new { id = "out-0", kind = "local-audio", deviceName = Device, channels = 1 } },
            new[] { new { outputId = "out-0", audioInputId = "in-0" } });

        var file = Path.Combine(dir, "playback.raw");
        float[] samples = [];
        await engine.WaitUntilAsync(() =>
        {
            samples = ReadFloats(file);
            var first = Array.FindIndex(samples, s => s != 0f);
            return Task.FromResult(first >= 0 && samples.Length - first >= 144_000);
        }, Wait, "three seconds of playback from the first tone");

        // A card pulls a period at a time, so each tick's block plays right after the previous one:
        // from the first tone sample on, the file is mostly tone, not bursts padded with silence.
        var played = samples.AsSpan(Array.FindIndex(samples, s => s != 0f));
        var tone = samples.Where(s => s != 0f).ToArray();
        Assert.True(tone.Length > 0.4 * played.Length, $"tone fills only {tone.Length} of {played.Length} frames");
        // Past the start-up gap, blocks queue behind the unplayed ones: the last 1.5 s has no
        // silent holes (a block replacing the unplayed rest leaves one every few periods).
        var gaps = 0;
        for (var i = played.Length - 72_000; i < played.Length - 1; i++)
            if (played[i] == 0f && played[i - 1] != 0f && played[i + 1] == 0f)
                gaps++;
        Assert.True(gaps < 5, $"{gaps} silent holes in the last 1.5 s");
        Assert.InRange(tone.Max(MathF.Abs), 0.24f, 0.26f);
        var rising = 0;
        for (var i = 1; i < tone.Length; i++)
            if (tone[i - 1] < 0 && tone[i] > 0)
                rising++;
        Assert.InRange(rising * 48_000.0 / tone.Length, 900, 1100);
    }

    [Fact]
    public async Task Capture_ReadsFile_IntoInspectSink()
    {
        var dir = EngineProcess.NewTempDir("la");
        // Ten seconds of a 440 Hz stereo sine at 0.6, in the stream's format (float32 LE).
        var data = new float[48_000 * 10 * 2];
        for (var i = 0; i < data.Length / 2; i++)
            data[2 * i] = data[2 * i + 1] = 0.6f * MathF.Sin(2 * MathF.PI * 440 * i / 48_000f);
        await File.WriteAllBytesAsync(Path.Combine(dir, "capture.raw"), System.Runtime.InteropServices.MemoryMarshal.AsBytes(data.AsSpan()).ToArray());

        await using var engine = await StartWithStandInAsync(dir);
        await ApplyAsync(engine,
            new[] { new { id = "in-0", kind = "local-audio", deviceName = Device } },
            new[] { new { id = "out-0", kind = "inspect" } },
            new[] { new { outputId = "out-0", audioInputId = "in-0" } });

        await engine.WaitUntilAsync(async () =>
        {
            var r = await engine.GetJsonAsync("/v1/inspect/out-0");
            return r["hasAudio"]!.GetValue<bool>() && Math.Abs(r["audioPeak"]!.GetValue<float>() - 0.6f) < 0.02f;
        }, Wait, "the capture file's peak at the inspect sink");
    }

    /// <summary>
    /// With no sound device at all (the system ALSA configuration only), the in-process loopback
    /// still carries audio sink to source, while a device name PortAudio lacks leaves an error
    /// (an unknown name falls back to the default device, and there is none).
    /// </summary>
    [Fact]
    public async Task Loopback_NeedsNoDevice_AndUnknownDeviceLeavesError()
    {
        await using var engine = await EngineProcess.StartAsync(env: new Dictionary<string, string>
        {
            ["ALSA_CONFIG_PATH"] = "/usr/share/alsa/alsa.conf",
        });
        await ApplyAsync(engine,
            new object[]
            {
                new { id = "in-0", kind = "test-tone" },
                new { id = "in-1", kind = "local-audio", deviceName = "loopback", name = "bus-a" },
                new { id = "in-2", kind = "local-audio", deviceName = "no-such-device" },
            },
            new object[]
            {
                new { id = "out-0", kind = "local-audio", deviceName = "loopback", name = "bus-a" },
                new { id = "out-1", kind = "inspect" },
                new { id = "out-2", kind = "local-audio", deviceName = "no-such-device" },
            },
            new[]
            {
                new { outputId = "out-0", audioInputId = "in-0" },
                new { outputId = "out-1", audioInputId = "in-1" },
            });

        await engine.WaitUntilAsync(async () =>
        {
            var r = await engine.GetJsonAsync("/v1/inspect/out-1");
            return r["hasAudio"]!.GetValue<bool>() && Math.Abs(r["audioPeak"]!.GetValue<float>() - 0.25f) < 0.01f;
        }, Wait, "the tone through the loopback bus");

        var status = await engine.GetJsonAsync("/v1/status");
        var src = EngineProcess.Slot(status, "sources", "in-2")!;
        var sink = EngineProcess.Slot(status, "sinks", "out-2")!;
        Assert.Contains("no-such-device", src["error"]!.GetValue<string>());
        Assert.Contains("no-such-device", sink["error"]!.GetValue<string>());
        Assert.False(sink["isOpen"]!.GetValue<bool>());
    }

    private static float[] ReadFloats(string path)
    {
        if (!File.Exists(path))
            return [];
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        var bytes = new byte[fs.Length / 4 * 4];
        fs.ReadExactly(bytes);
        return System.Runtime.InteropServices.MemoryMarshal.Cast<byte, float>(bytes).ToArray();
    }
}
