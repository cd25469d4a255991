/*
 * Builds the lists of input and output kinds the media engine can offer, marking each as available
 * or not by checking native dependencies each time it is called. It checks for the NDI library,
 * the ffmpeg binary, PortAudio, the OMT runtime and the AirPlay helper, and uses OS checks for
 * Syphon and Spout. Sources and Sinks each run their own probes before building a fixed, ordered
 * list, so nothing is cached between calls. One ffmpeg probe result covers the ffmpeg, srt, rtsp
 * and rtmp entries, and also decides whether Cast sending is available.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core;
using TelreLia.MediaNode.AirPlay;
using TelreLia.MediaNode.Cast;
using TelreLia.MediaNode.Graph;
using TelreLia.Io.Media.Ingest;
using TelreLia.Io.Media.Senders;
using PortAudioSharp;

namespace TelreLia.MediaNode;

/// <summary>Native-engine source/sink inventory for MPE and server discovery.</summary>
public static class EngineIoCatalog
{
    /// <summary>
    /// Kind uses the same strings as SourceKinds. UnavailableReason can be set even when Available
    /// is true, where it serves as a note (for example "evlavel-interactive", "webrtc" as a source,
    /// and local-audio when the PortAudio probe fails). Label is set only by the AirPlay and Cast
    /// receive entries.
    /// </summary>
    public sealed record Entry(
        string Kind,
        string Platforms,
        bool Available,
        string? UnavailableReason,
        string? Label = null);

    /// <summary>
    /// Input kinds: diagnostic, browser and network sources plus the AirPlay and Cast receivers.
    /// </summary>
    public static IReadOnlyList<Entry> Sources(MediaGraphOptions options)
    {
        // The probes run once per call, so every entry that depends on the same dependency shares
        // one result and one message.
        var ndiOk = ProbeNdi(options, out var ndiErr);
        var ffOk = ProbeFfmpeg(options, out var ffErr);
        var audioOk = ProbePortAudio(out var audioErr);
        return
        [
            new Entry("test-pattern", "all", true, null),
            new Entry("test-tone", "all", true, null),
            new Entry("browser", "all", true, null),
            new Entry("evlavel-interactive", "all", true, "Requires a connected ShowServer"),
            new Entry("ndi", "all", ndiOk, ndiErr),
            new Entry("syphon", "macos", OperatingSystem.IsMacOS(), OperatingSystem.IsMacOS() ? null : "Syphon is macOS-only"),
            new Entry("spout", "windows", OperatingSystem.IsWindows(), OperatingSystem.IsWindows() ? null : "Spout is Windows-only"),
            new Entry("ffmpeg", "all", ffOk, ffErr),
            new Entry("srt", "all", ffOk, ffErr),
            new Entry("rtsp", "all", ffOk, ffErr),
            new Entry("rtmp", "all", ffOk, ffErr),
            new Entry("local-audio", "all", true, audioOk ? null : audioErr),
            new Entry("aes67", "all", true, null),
            new Entry("webrtc", "all", true, "Requires a connected ShowServer"),
            AirPlayReceiveEntry(options),
            CastReceiveEntry(options),
        ];
    }

    /// <summary>
    /// Output kinds: adds "inspect" and "omt", leaves out the test and browser kinds, and lists
    /// "webrtc" with no note attached.
    /// </summary>
    public static IReadOnlyList<Entry> Sinks(MediaGraphOptions options)
    {
        var ndiOk = ProbeNdi(options, out var ndiErr);
        var ffOk = ProbeFfmpeg(options, out var ffErr);
        var audioOk = ProbePortAudio(out var audioErr);
        var omtOk = ProbeOmt(options, out var omtErr);
        return
        [
            new Entry("inspect", "all", true, null),
            new Entry("ndi", "all", ndiOk, ndiErr),
            new Entry("omt", "all", omtOk, omtErr),
            new Entry("syphon", "macos", OperatingSystem.IsMacOS(), OperatingSystem.IsMacOS() ? null : "Syphon is macOS-only"),
            new Entry("spout", "windows", OperatingSystem.IsWindows(), OperatingSystem.IsWindows() ? null : "Spout is Windows-only"),
            new Entry("ffmpeg", "all", ffOk, ffErr),
            new Entry("srt", "all", ffOk, ffErr),
            new Entry("rtsp", "all", ffOk, ffErr),
            new Entry("rtmp", "all", ffOk, ffErr),
            new Entry("local-audio", "all", true, audioOk ? null : audioErr),
            new Entry("aes67", "all", true, null),
            new Entry("webrtc", "all", true, null),
            AirPlaySendEntry(options),
            CastSendEntry(options),
        ];
    }

    public static bool ProbeNdi(MediaGraphOptions options, out string? error)
    {
        var lp = new NdiBinaryProvider(options.DataDir, options.LoggerFactory.CreateLogger("MediaNode.Catalog"));
        // Availability only means a library path was resolved; the library is not loaded here.
        if (lp.ResolveLibraryPath() == null)
        {
            error = NdiBinaryProvider.MissingMessage();
            return false;
        }

        error = null;
        return true;
    }

    public static bool ProbeFfmpeg(MediaGraphOptions options, out string? error)
    {
        var fp = new FfmpegBinaryProvider(options.DataDir, options.LoggerFactory.CreateLogger("MediaNode.Catalog"));
        // A null path marks ffmpeg as missing, and the provider's message becomes the reason
        // shown.
        if (fp.ResolvePath() == null)
        {
            error = FfmpegBinaryProvider.MissingMessage();
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>Resolved ffmpeg binary path, or null when unavailable.</summary>
    public static string? FfmpegPath(MediaGraphOptions options)
    {
        // Uses NullLogger, so resolving the path here writes no log output, unlike ProbeFfmpeg.
        var fp = new FfmpegBinaryProvider(options.DataDir, NullLogger.Instance);
        return fp.ResolvePath();
    }

    /// <summary>
    /// Runs "ffmpeg -hide_banner -protocols", joins stdout and stderr, and looks for the protocol
    /// as a whole token, ignoring case. Any exception, such as a null or bad path, returns false.
    /// </summary>
    public static bool FfmpegHasProtocol(string? ffmpegPath, string protocol)
    {
        try
        {
            using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = ffmpegPath!,
                Arguments = "-hide_banner -protocols",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            // Process.Start can return null without throwing, and that case counts as not
            // supported.
            if (p == null) return false;
            var text = p.StandardOutput.ReadToEnd() + "\n" + p.StandardError.ReadToEnd();
            // Both streams have already been read to the end, so this bounded wait cannot change
            // the result.
            p.WaitForExit(3_000);
            // Splitting on whitespace makes only exact tokens match: "SRT" matches a listed "srt",
            // but "rtmp" does not match "rtmps".
            foreach (var line in text.Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (line.Equals(protocol, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Initializes PortAudio, reads the device count and terminates it again, all under the shared
    /// PortAudioGate lock so the probe does not overlap other code that uses the same lock.
    /// </summary>
    public static bool ProbePortAudio(out string? error)
    {
        try
        {
            lock (PortAudioGate.Lock)
            {
                PortAudio.Initialize();
                var count = PortAudio.DeviceCount;
                var ok = count >= 0;
                // A failure in Terminate is ignored so it cannot replace the result already worked
                // out.
                try { PortAudio.Terminate(); } catch { /* ignore */ }
                error = ok ? null : "No PortAudio devices";
                return ok;
            }
        }
        catch (Exception ex)
        {
            // An exception from Initialize or DeviceCount becomes the reason and marks PortAudio
            // as unavailable.
            error = ex.Message;
            return false;
        }
    }

    public static Entry AirPlayReceiveEntry(MediaGraphOptions options)
    {
        var p = new AirPlayBinaryProvider(options.DataDir, NullLogger.Instance);
        if (p.CanReceive)
            return new Entry("airplay", "all", true, null, p.ReceivePickerLabel());
        // When AirPlay is unavailable, the fixed "AirPlay" label still gives the picker a name to
        // show.
        return new Entry("airplay", "all", false, AirPlayBinaryProvider.ReceiveMissingMessage(), "AirPlay");
    }

    public static Entry AirPlaySendEntry(MediaGraphOptions options)
    {
        var p = new AirPlayBinaryProvider(options.DataDir, NullLogger.Instance);
        if (p.CanSend)
            return new Entry("airplay", "all", true, null);
        return new Entry("airplay", "all", false, AirPlayBinaryProvider.SendMissingMessage());
    }

    public static Entry CastReceiveEntry(MediaGraphOptions options)
    {
        // The provider is built on the temp directory rather than DataDir, and this entry is
        // always available.
        var p = new CastBinaryProvider(Path.GetTempPath(), NullLogger.Instance);
        return new Entry("cast", "all", true, null, p.ReceivePickerLabel());
    }

    public static Entry CastSendEntry(MediaGraphOptions options)
    {
        // Cast sending depends only on ffmpeg. If the probe gives no message, the Cast provider's
        // message is used instead.
        if (ProbeFfmpeg(options, out var err))
            return new Entry("cast", "all", true, null);
        return new Entry("cast", "all", false, err ?? CastBinaryProvider.SendMissingMessage());
    }

    /// <summary>
    /// Used only by Sinks. A null runtime path gives the fixed reason text.
    /// </summary>
    private static bool ProbeOmt(MediaGraphOptions options, out string? error)
    {
        var omt = new OmtBinaryProvider(options.DataDir, options.LoggerFactory.CreateLogger("MediaNode.Catalog"));
        if (omt.ResolveLibOmtNetPath() == null)
        {
            error = "OMT runtime not found";
            return false;
        }
        error = null;
        return true;
    }
}
