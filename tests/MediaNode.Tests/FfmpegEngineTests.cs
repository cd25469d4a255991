/*
 * Runs FFmpeg-backed sources and sinks through a started engine on loopback addresses.
 * PublishBarsAsync adds the bars and tone sources and a sink "tx" routed from them.
 * AddInspectAsync adds sink "ins" routed from a source, and WaitForMediaAsync polls that sink
 * until video and audible audio arrive. The fixed slot ids these helpers use mean each test calls
 * them at most once per engine. One test drives FfmpegSendSink directly and counts writer
 * processes in /proc. Another points the FFmpeg lookup variable at an empty directory to check the
 * "FFmpeg not found" reports.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using MediaNode.Tests.Support;
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Sinks;
using Xunit;

namespace MediaNode.Tests;

/// <summary>
/// FFmpeg sinks and sources through the started engine, all on 127.0.0.1: a sink fed by colour bars
/// and a tone publishes, a source receives it, and an inspect sink routed from the source sees both.
/// </summary>
public sealed class FfmpegEngineTests
{
    /// <summary>
    /// Longer than the control-plane wait, since FFmpeg processes must start and connect before
    /// media flows.
    /// </summary>
    private static readonly TimeSpan MediaWait = TimeSpan.FromSeconds(20);

    [Theory]
    [InlineData("srt", "srt://127.0.0.1:{0}")]
    [InlineData("rtmp", "rtmp://127.0.0.1:{0}/live/x")]
    [InlineData("rtsp", "rtsp://127.0.0.1:{0}/x")]
    public async Task Sink_publishes_bars_and_tone_to_a_listening_source(string kind, string urlFormat)
    {
        await using var e = await EngineProcess.StartAsync();
        // {0} in the format is replaced by a free TCP port, so each run gets its own endpoint.
        var url = string.Format(urlFormat, EngineProcess.FreeTcpPort());
        // The receiving source listens and the publishing sink dials it (listen: false), so rx is
        // added first.
        await AddAsync(e, "sources", new { id = "rx", kind, url, listen = true, width = 320, height = 180 });
        // The listening ffmpeg needs a moment to bind before the publisher dials it.
        await Task.Delay(1000);
        await PublishBarsAsync(e, kind, url, listen: false);
        await AddInspectAsync(e, "rx");

        await WaitForMediaAsync(e);
        // The pixel check runs only after media has arrived.
        await AssertBarsAsync(e);
    }

    [Fact]
    public async Task Ffmpeg_kind_plays_a_local_media_file()
    {
        await using var e = await EngineProcess.StartAsync();
        // The generated clip is 30 seconds long with both streams, so it plays well past the wait.
        var file = FfmpegIngestTests.MakeMedia(e.DataDir, "clip.mkv", video: true, audio: true, seconds: 30);
        await AddAsync(e, "sources", new { id = "rx", kind = "ffmpeg", url = file, width = 320, height = 180 });
        await AddInspectAsync(e, "rx");
        await WaitForMediaAsync(e);
    }

    /// <summary>Removing a file sink lets ffmpeg finish the file, so it holds both streams for about the time published.</summary>
    [Fact]
    public async Task Removed_file_sinks_leave_whole_mp4_and_mkv_files()
    {
        await using var e = await EngineProcess.StartAsync();
        // The mp4 is written by sink tx through PublishBarsAsync, and the mkv by sink tx2, fed
        // from the same bars and tone sources.
        var (mp4, mkv) = (Path.Combine(e.DataDir, "out.mp4"), Path.Combine(e.DataDir, "out.mkv"));
        // Timed from before the first sink opens: the mp4 is fed while the mkv sink is being added.
        var published = Stopwatch.StartNew();
        await PublishBarsAsync(e, "ffmpeg", mp4, listen: false);
        await AddAsync(e, "sinks", new { id = "tx2", kind = "ffmpeg", url = mkv, width = 320, height = 180, fps = 30, channels = 2 });
        await AddAsync(e, "routes", new { outputId = "tx2", videoInputId = "bars", audioInputId = "tone" });
        await Task.Delay(3000);
        // Both sinks are deleted at once, after about three seconds of publishing.
        await Task.WhenAll(e.Http.DeleteAsync("/v1/slots/tx"), e.Http.DeleteAsync("/v1/slots/tx2"));

        foreach (var file in new[] { mp4, mkv })
        {
            var psi = new ProcessStartInfo("/usr/bin/ffprobe") { RedirectStandardOutput = true, UseShellExecute = false };
            // ffprobe prints each stream's codec_type and the format duration as bare key=value
            // lines, which are split and trimmed below.
            foreach (var a in new[] { "-v", "error", "-show_entries", "stream=codec_type:format=duration", "-of", "default=nw=1", file })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            var lines = (await p.StandardOutput.ReadToEndAsync()).Split('\n', StringSplitOptions.TrimEntries);
            await p.WaitForExitAsync();
            Assert.Contains("codec_type=video", lines);
            Assert.Contains("codec_type=audio", lines);
            var duration = double.Parse(lines.Single(l => l.StartsWith("duration=")).Split('=')[1], System.Globalization.CultureInfo.InvariantCulture);
            // At least 2.5 s, allowing for the three-second delay minus startup, and no more than
            // the time since before the first sink opened.
            Assert.InRange(duration, 2.5, published.Elapsed.TotalSeconds);
        }
    }

    /// <summary>Opening a sink again releases the earlier open's publish, so one ffmpeg writes the target.</summary>
    [Fact]
    public async Task Reopened_sink_keeps_one_ffmpeg_for_its_target()
    {
        var target = Path.Combine(EngineProcess.NewTempDir("reopen"), "out.mkv");
        // Counts processes whose /proc/<pid>/cmdline contains the target path. Entries that vanish
        // or cannot be read count as no writer.
        static int Writers(string target) => Directory.EnumerateDirectories("/proc")
            .Count(d => { try { return File.ReadAllText(Path.Combine(d, "cmdline")).Contains(target); } catch (SystemException) { return false; } });
        await using (var sink = new FfmpegSendSink(new SinkDefinition { Id = "tx", Kind = "ffmpeg", Url = target }, FfmpegIngestTests.Ffmpeg))
        {
            await sink.OpenAsync();
            // A second OpenAsync on the same sink must still leave exactly one writer for the
            // target.
            await sink.OpenAsync();
            Assert.True(sink.IsOpen, sink.Error);
            Assert.Equal(1, Writers(target));
        }
        // Disposing the sink leaves no process writing the target.
        Assert.Equal(0, Writers(target));
    }

    [Fact]
    public async Task Unanswered_url_leaves_an_error_and_the_source_retries_until_a_publisher_listens()
    {
        await using var e = await EngineProcess.StartAsync();
        // Nothing listens on this port yet, so the calling source fails and reports an error.
        var url = $"srt://127.0.0.1:{EngineProcess.FreeTcpPort()}";
        await AddAsync(e, "sources", new { id = "rx", kind = "srt", url, width = 320, height = 180 });
        await AddInspectAsync(e, "rx");
        await e.WaitUntilAsync(async () => await SlotErrorAsync(e, "sources", "rx") is { Length: > 0 }, MediaWait, "an error on rx");

        // The sink listens (SRT listener mode); the retrying caller source then connects.
        await PublishBarsAsync(e, "srt", url, listen: true);
        await WaitForMediaAsync(e);
        // The error is cleared once the connection carries media.
        Assert.Null(await SlotErrorAsync(e, "sources", "rx"));

        // When the publisher goes away the next session starts empty: no frozen frame is kept.
        await e.Http.DeleteAsync("/v1/slots/tx");
        // After tx is deleted, rx must both lose its video and report an error, rather than keep
        // the last frame.
        await e.WaitUntilAsync(async () =>
        {
            var rx = EngineProcess.Slot(await e.GetJsonAsync("/v1/status"), "sources", "rx")!;
            return !(bool)rx["hasVideo"]! && (string?)rx["error"] is { Length: > 0 };
        }, MediaWait, "rx to drop its last frame");
    }

    [Fact]
    public async Task Without_ffmpeg_the_catalog_and_the_slots_report_it_missing()
    {
        var empty = EngineProcess.NewTempDir("noff");
        // The variable points at an empty directory, so the expectations below assume no FFmpeg
        // binary is found there.
        await using var e = await EngineProcess.StartAsync(env: new Dictionary<string, string> { ["EVLAVEL_FFMPEG_DIR"] = empty });
        var catalog = await e.GetJsonAsync("/v1/catalog");
        foreach (var list in new[] { "sources", "sinks" })
        {
            // The srt kind appears in both catalog lists, marked unavailable with the reason.
            var srt = catalog[list]!.AsArray().Single(x => (string?)x!["kind"] == "srt")!;
            Assert.False((bool)srt["available"]!);
            Assert.Contains("FFmpeg not found", (string?)srt["unavailableReason"]);
        }
        // Slots of an FFmpeg kind are still accepted (AddAsync needs a status below 300), but each
        // carries the error.
        await AddAsync(e, "sources", new { id = "rx", kind = "rtmp", url = "rtmp://127.0.0.1:1/live/x" });
        await AddAsync(e, "sinks", new { id = "tx", kind = "srt", url = "srt://127.0.0.1:1" });
        Assert.Contains("FFmpeg not found", await SlotErrorAsync(e, "sources", "rx"));
        Assert.Contains("FFmpeg not found", await SlotErrorAsync(e, "sinks", "tx"));
    }

    /// <summary>
    /// Posts a slot or route definition and fails with the status and body when the status is 300
    /// or above.
    /// </summary>
    private static async Task AddAsync(EngineProcess e, string what, object def)
    {
        var (status, body) = await e.PostJsonAsync($"/v1/{what}", def);
        Assert.True((int)status < 300, $"{what}: {status} {body}");
    }

    private static async Task PublishBarsAsync(EngineProcess e, string kind, string url, bool listen)
    {
        await AddAsync(e, "sources", new { id = "bars", kind = "test-pattern", patternKind = "color-bars", width = 320, height = 180 });
        await AddAsync(e, "sources", new { id = "tone", kind = "test-tone" });
        await AddAsync(e, "sinks", new { id = "tx", kind, url, listen, width = 320, height = 180, fps = 30, channels = 2 });
        await AddAsync(e, "routes", new { outputId = "tx", videoInputId = "bars", audioInputId = "tone" });
    }

    private static async Task AddInspectAsync(EngineProcess e, string from)
    {
        await AddAsync(e, "sinks", new { id = "ins", kind = "inspect" });
        await AddAsync(e, "routes", new { outputId = "ins", videoInputId = from, audioInputId = from });
    }

    /// <summary>
    /// Polls until the inspect sink has both video and audio with a peak above 0.05, so silence
    /// alone does not pass.
    /// </summary>
    private static async Task WaitForMediaAsync(EngineProcess e) =>
        await e.WaitUntilAsync(async () =>
        {
            var r = await e.GetJsonAsync("/v1/inspect/ins");
            return (bool)r["hasVideo"]! && (bool)r["hasAudio"]! && (double)r["audioPeak"]! > 0.05;
        }, MediaWait, "video and audio at the inspect sink");

    /// <summary>
    /// Throws if the slot is not listed, and returns null when it has no error.
    /// </summary>
    private static async Task<string?> SlotErrorAsync(EngineProcess e, string list, string id) =>
        (string?)EngineProcess.Slot(await e.GetJsonAsync("/v1/status"), list, id)!["error"];

    /// <summary>Decodes the source's PNG thumbnail with ffmpeg and checks the eight bars along the middle row.</summary>
    private static async Task AssertBarsAsync(EngineProcess e)
    {
        // The PNG is decoded and scaled by FFmpeg to raw RGB24 at 320 x 180, which gives exactly
        // 320 * 180 * 3 = 172800 bytes.
        var png = await e.Http.GetByteArrayAsync("/v1/sources/rx/thumb?format=png&maxWidth=320");
        var path = Path.Combine(e.DataDir, "thumb.png");
        await File.WriteAllBytesAsync(path, png);
        var psi = new ProcessStartInfo(FfmpegIngestTests.Ffmpeg) { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-i", path, "-vf", "scale=320:180", "-f", "rawvideo", "-pix_fmt", "rgb24", "-" })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        using var ms = new MemoryStream();
        await p.StandardOutput.BaseStream.CopyToAsync(ms);
        await p.WaitForExitAsync();
        var rgb = ms.ToArray();
        Assert.Equal(320 * 180 * 3, rgb.Length);
        (int R, int G, int B)[] bars = [(255, 255, 255), (255, 255, 0), (0, 255, 255), (0, 255, 0), (255, 0, 255), (255, 0, 0), (0, 0, 255), (0, 0, 0)];
        for (var i = 0; i < bars.Length; i++)
        {
            // Row 90 is the middle row, and x = 40 * i + 20 is the centre of 40-pixel bar i across
            // 320 pixels. For i = 0 the offset is (28800 + 20) * 3 = 86460.
            var o = (90 * 320 + 40 * i + 20) * 3;
            var got = (rgb[o], rgb[o + 1], rgb[o + 2]);
            // Each channel must lie within 60 of the expected full-level colour, checked against
            // all eight bars including the last, black one.
            Assert.True(Math.Abs(got.Item1 - bars[i].R) < 60 && Math.Abs(got.Item2 - bars[i].G) < 60 && Math.Abs(got.Item3 - bars[i].B) < 60,
                $"bar {i}: expected {bars[i]}, got {got}");
        }
    }
}
