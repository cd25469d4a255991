using System.Diagnostics;
using MediaNode.Tests.Support;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Io.Media.Ingest;
using Xunit;

namespace MediaNode.Tests;

/// <summary>FfmpegRawIngest on local files made with Debian's ffmpeg (its direct callers are Cast and AirPlay too).</summary>
public sealed class FfmpegIngestTests
{
    internal const string Ffmpeg = "/usr/bin/ffmpeg";

    /// <summary>Writes a short test file with ffmpeg's lavfi sources.</summary>
    internal static string MakeMedia(string dir, string name, bool video, bool audio, double seconds = 2)
    {
        var path = Path.Combine(dir, name);
        var psi = new ProcessStartInfo(Ffmpeg) { RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in new[] { "-hide_banner", "-nostdin", "-loglevel", "error", "-y" })
            psi.ArgumentList.Add(a);
        if (video)
            foreach (var a in new[] { "-f", "lavfi", "-i", "testsrc=size=320x240:rate=30" })
                psi.ArgumentList.Add(a);
        if (audio)
            foreach (var a in new[] { "-f", "lavfi", "-i", "sine=f=440:r=44100" })
                psi.ArgumentList.Add(a);
        foreach (var a in new[] { "-t", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "-pix_fmt", "yuv420p", path })
            psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, err);
        return path;
    }

    private static async Task<(List<IngestVideoFrame> V, List<IngestAudioFrame> A, string? Fault)> RunAsync(
        string input, bool wantsVideo, bool allowAudioOnly)
    {
        var v = new List<IngestVideoFrame>();
        var a = new List<IngestAudioFrame>();
        var fault = new TaskCompletionSource<string>();
        await using var ingest = new FfmpegRawIngest(Ffmpeg, input, NullLogger.Instance,
            outputWidth: 160, outputHeight: 90, extraInputArgs: null, maintainAspectRatio: true,
            wantsVideo: wantsVideo, wantsAudio: true, allowAudioOnlyMedia: allowAudioOnly);
        ingest.VideoReceived += f => { lock (v) v.Add(f); };
        ingest.AudioReceived += f => { lock (a) a.Add(f); };
        ingest.Faulted += m => fault.TrySetResult(m);
        await ingest.StartAsync(CancellationToken.None);
        await ingest.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromSeconds(20)).Token);
        var msg = await fault.Task.WaitAsync(TimeSpan.FromSeconds(5));
        return (v, a, msg);
    }

    [Fact]
    public async Task File_with_both_streams_gives_exact_size_bgra_and_tick_sized_stereo_blocks()
    {
        var dir = EngineProcess.NewTempDir("ffin");
        var (v, a, fault) = await RunAsync(MakeMedia(dir, "av.mp4", true, true), wantsVideo: true, allowAudioOnly: true);

        Assert.InRange(v.Count, 40, 70);
        Assert.All(v, f => Assert.Equal(160 * 90 * 4, f.Bgra.Length));
        // 320x240 into 160x90 keeps its aspect: black bars left and right, picture in the middle.
        var f0 = v[0].Bgra;
        Assert.Equal(0, f0[(45 * 160 + 2) * 4]);
        Assert.NotEqual(0, f0[(45 * 160 + 80) * 4] | f0[(45 * 160 + 80) * 4 + 1] | f0[(45 * 160 + 80) * 4 + 2]);
        Assert.NotEmpty(a);
        Assert.All(a, f => Assert.Equal((2, 48000, f.SampleCount * 4), (f.Channels, f.SampleRate, f.Pcm16.Length)));
        Assert.Contains(a, f => f.Pcm16.Any(b => b != 0));
        Assert.Contains("ended", fault);
    }

    [Fact]
    public async Task Audio_only_media_plays_audio_when_allowed_and_faults_without_frames_when_not()
    {
        var dir = EngineProcess.NewTempDir("ffin");
        var file = MakeMedia(dir, "a.m4a", false, true);

        var (v, a, _) = await RunAsync(file, wantsVideo: true, allowAudioOnly: true);
        Assert.Empty(v);
        Assert.InRange(a.Sum(f => f.SampleCount), 80000, 100000);

        (v, a, var fault) = await RunAsync(file, wantsVideo: true, allowAudioOnly: false);
        Assert.Empty(v);
        Assert.Empty(a);
        Assert.Contains("matches no streams", fault);
    }
}
