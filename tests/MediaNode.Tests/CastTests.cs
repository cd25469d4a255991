/*
 * Runs Cast end to end between engines. A receiver engine hosts a cast source routed to an inspect
 * sink, and a sender engine (or the same engine) routes a test pattern and tone to a cast sink
 * aimed at it by name or by host:port. The tests check discovery over HTTP and gRPC, and media by
 * polling the inspect sink. They check the picture by decoding the source's thumbnail through
 * ffmpeg, and removal and failure through slot status.
 */
using System.Diagnostics;
using System.Net;
using MediaNode.Tests.Support;
using TelreLia.MediaNode.Cast;
using TelreLia.MediaNode.Protocol;
using Xunit;

namespace MediaNode.Tests;

/// <summary>
/// Google Cast end to end between engines on loopback (the test command's namespace): a cast source
/// advertises and plays what a cast sink LOADs into it over CastV2 and HLS.
/// </summary>
public sealed class CastTests
{
    // Inside the namespace only loopback exists; the setting says so explicitly.
    private static readonly Dictionary<string, string> Env = new() { [CastLan.HostEnv] = "127.0.0.1" };

    /// <summary>
    /// The caller owns the returned engine and disposes it.
    /// </summary>
    private static async Task<EngineProcess> ReceiverAsync(string name)
    {
        var rx = await EngineProcess.StartAsync(env: Env);
        await rx.PostJsonAsync("/v1/sources", new { id = "rx", kind = "cast", name, width = 320, height = 180 });
        await rx.PostJsonAsync("/v1/sinks", new { id = "mon", kind = "inspect" });
        await rx.PostJsonAsync("/v1/routes", new { outputId = "mon", videoInputId = "rx", audioInputId = "rx" });
        return rx;
    }

    /// <summary>
    /// deviceName is either a discovered name or a host:port, and the sink must be accepted with
    /// 200 in both cases.
    /// </summary>
    private static async Task CastTestSignalAsync(EngineProcess tx, string deviceName)
    {
        await tx.PostJsonAsync("/v1/sources", new { id = "bars", kind = "test-pattern", width = 320, height = 180 });
        await tx.PostJsonAsync("/v1/sources", new { id = "tone", kind = "test-tone" });
        var (status, _) = await tx.PostJsonAsync("/v1/sinks", new { id = "tv", kind = "cast", deviceName, width = 320, height = 180 });
        Assert.Equal(HttpStatusCode.OK, status);
        await tx.PostJsonAsync("/v1/routes", new { outputId = "tv", videoInputId = "bars", audioInputId = "tone" });
    }

    private static async Task<(string Host, int Port)> FindAsync(EngineProcess engine, string name)
    {
        var list = await engine.GetJsonAsync("/v1/cast/devices?waitMs=1500");
        // Single throws unless exactly one device has this name.
        var dev = list["devices"]!.AsArray().Single(d => (string?)d!["name"] == name)!;
        return ((string)dev["host"]!, (int)dev["port"]!);
    }

    private static Task WaitForMediaAsync(EngineProcess rx) =>
        rx.WaitUntilAsync(async () =>
        {
            var r = await rx.GetJsonAsync("/v1/inspect/mon");
            // Needs both video and audio, and a peak above 0.1, within 25 s.
            return (bool)r["hasVideo"]! && (bool)r["hasAudio"]! && (double)r["audioPeak"]! > 0.1;
        }, TimeSpan.FromSeconds(25), "cast video and audio at the receiver");

    [Fact]
    public async Task Receiver_is_listed_over_http_and_grpc_and_plays_a_sink_that_targets_it_by_name()
    {
        // Six random hex digits keep receivers from separate runs apart.
        var name = "Cast Rx " + Guid.NewGuid().ToString("N")[..6];
        await using var rx = await ReceiverAsync(name);
        await using var tx = await EngineProcess.StartAsync(env: Env);

        // The lookup runs on the sender engine, a process separate from the receiver.
        var (host, port) = await FindAsync(tx, name);
        Assert.Equal("127.0.0.1", host);
        Assert.True(port > 0);
        using var channel = tx.OpenGrpcChannel();
        var grpc = await new MediaNodeControl.MediaNodeControlClient(channel).ListCastDevicesAsync(new ListCastDevicesRequest { WaitMs = 1500 });
        // gRPC must list the same name, host and port.
        Assert.Contains(grpc.Devices, d => d.Name == name && d.Host == host && d.Port == port);

        await CastTestSignalAsync(tx, name);
        await WaitForMediaAsync(rx);
    }

    [Fact]
    public async Task Sink_by_host_and_port_delivers_the_pattern_and_tone_and_its_removal_stops_the_media()
    {
        var name = "Cast Rx " + Guid.NewGuid().ToString("N")[..6];
        await using var rx = await ReceiverAsync(name);
        var (host, port) = await FindAsync(rx, name);
        // The receiver engine also sends here: its own cast sink targets its own source by
        // host:port.
        await CastTestSignalAsync(rx, $"{host}:{port}");
        await WaitForMediaAsync(rx);

        // The source's thumbnail shows the 75% SMPTE bars: white, yellow, cyan, green, magenta, red, blue.
        // The stream opens with the sink's black lead-in, and under load the receiver's video can
        // trail its audio, so the bars are waited for.
        int[][] bars = [[191, 191, 191], [191, 191, 0], [0, 191, 191], [0, 191, 0], [191, 0, 191], [191, 0, 0], [0, 0, 191]];
        // The thumbnail is decoded at 70x30, so each of the seven bars is 10 pixels wide. Row 10
        // at column 5 + 10i samples the middle of bar i; for bar 2 that is byte (700 + 25) * 3.
        // Each channel may be off by up to 50.
        await rx.WaitUntilAsync(async () =>
        {
            var rgb = await DecodeRgbAsync(await rx.Http.GetByteArrayAsync("/v1/sources/rx/thumb?format=png"), 70, 30);
            return Enumerable.Range(0, 7).All(i => Enumerable.Range(0, 3)
                .All(c => Math.Abs(rgb[(10 * 70 + 5 + 10 * i) * 3 + c] - bars[i][c]) <= 50));
        }, TimeSpan.FromSeconds(10), "the bars in the receiver's thumbnail");

        // Deleting the sink's slot ends the cast.
        await rx.Http.DeleteAsync("/v1/slots/tv");
        // The graph keeps serving a source's last frame, so the source's own state tells.
        await rx.WaitUntilAsync(async () =>
        {
            var src = EngineProcess.Slot(await rx.GetJsonAsync("/v1/status"), "sources", "rx")!;
            return !(bool)src["hasVideo"]!;
        }, TimeSpan.FromSeconds(10), "the receiver to drop its frames after STOP");
    }

    [Fact]
    public async Task A_target_nothing_answers_leaves_an_error_on_the_sink()
    {
        await using var tx = await EngineProcess.StartAsync(env: Env);
        // Nothing listens on a freshly freed port, so the LOAD cannot succeed.
        await CastTestSignalAsync(tx, $"127.0.0.1:{EngineProcess.FreeTcpPort()}");
        await tx.WaitUntilAsync(async () =>
        {
            var sink = EngineProcess.Slot(await tx.GetJsonAsync("/v1/status"), "sinks", "tv")!;
            return ((string?)sink["error"])?.Contains("LOAD failed") == true;
        }, TimeSpan.FromSeconds(25), "a LOAD error on the sink");
    }

    /// <summary>Decodes an image with Debian's ffmpeg into packed RGB of the given size.</summary>
    private static async Task<byte[]> DecodeRgbAsync(byte[] image, int width, int height)
    {
        // The ffmpeg path is taken from FfmpegIngestTests.
        var psi = new ProcessStartInfo(FfmpegIngestTests.Ffmpeg)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        // ffmpeg reads the image from stdin, scales it to the given size, and writes packed 3-byte
        // RGB to stdout.
        foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-i", "pipe:0", "-vf", $"scale={width}:{height}", "-f", "rawvideo", "-pix_fmt", "rgb24", "pipe:1" })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // stderr and stdout are drained while the image is written, so a full pipe cannot stall
        // ffmpeg.
        var errTask = p.StandardError.ReadToEndAsync();
        var outTask = Task.Run(() =>
        {
            using var ms = new MemoryStream();
            p.StandardOutput.BaseStream.CopyTo(ms);
            return ms.ToArray();
        });
        await p.StandardInput.BaseStream.WriteAsync(image);
        // Closing stdin ends ffmpeg's input so that it can finish.
        p.StandardInput.Close();
        var rgb = await outTask;
        await p.WaitForExitAsync();
        // A wrong output size fails the test, with ffmpeg's error output as the message.
        Assert.True(rgb.Length == width * height * 3, await errTask);
        return rgb;
    }
}
