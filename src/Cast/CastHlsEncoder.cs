/*
 * Runs an ffmpeg child process that turns raw BGRA video frames and 16-bit stereo PCM audio into a
 * rolling HLS playlist of short .ts segments in a working directory. StartAsync opens loopback TCP
 * listeners on free ports and passes those ports to ffmpeg as its inputs. It then keeps the
 * accepted sockets, and SendVideo and SendAudio write straight into them. A background reader
 * keeps the latest stderr lines so that timeouts and LastErrorSummary can report why ffmpeg
 * failed. StopAsync tears down the sockets and the process, and DisposeAsync also deletes the
 * working directory.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Cast;

/// <summary>
/// Call StartAsync once before sending. StopAsync may run more than once, since it nulls each
/// handle it releases.
/// </summary>
public sealed class CastHlsEncoder : IAsyncDisposable
{
    private readonly string _ffmpegPath;
    private readonly string _dir;
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly bool _withVideo;
    private readonly bool _withAudio;
    private readonly ILogger _logger;
    /// <summary>
    /// There are separate locks so video and audio writes never wait on each other. Each lock keeps
    /// concurrent writers to one socket from interleaving bytes.
    /// </summary>
    private readonly object _videoGate = new();
    private readonly object _audioGate = new();

    private Process? _process;
    private CancellationTokenSource? _cts;
    private NetworkStream? _videoStream;
    private NetworkStream? _audioStream;
    /// <summary>
    /// Holds at most the last 24 non-blank stderr lines. It is guarded by _stderrGate because the
    /// reader thread appends while callers read.
    /// </summary>
    private readonly List<string> _stderrTail = [];
    private readonly object _stderrGate = new();

    public string PlaylistPath => Path.Combine(_dir, "index.m3u8");
    public bool IsConnected { get; private set; }
    public string LastError { get; private set; } = "";

    public CastHlsEncoder(string ffmpegPath, string dir, ILogger? logger, int width, int height, int fps, bool withVideo, bool withAudio)
    {
        _ffmpegPath = ffmpegPath;
        _dir = dir;
        _logger = logger ?? NullLogger.Instance;
        // Width is at least 160 and height at least 90. An fps of zero or below becomes 30 and is
        // then kept within 1..60, so 0 gives 30 and 120 gives 60.
        _width = Math.Max(160, width);
        _height = Math.Max(90, height);
        _fps = Math.Clamp(fps <= 0 ? 30 : fps, 1, 60);
        _withVideo = withVideo;
        _withAudio = withAudio;
    }

    /// <summary>Build ffmpeg HLS argv (socket inputs).</summary>
    public static string BuildArguments(string playlistPath, int? videoPort, int? audioPort, int width, int height, int fps)
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("-hide_banner -nostdin -loglevel warning ");

        var inputs = new List<string>();
        if (videoPort is { } vp)
        {
            // A tiny probe: ffmpeg opens the inputs one after the other, and with the default probe
            // size it would wait for ~5 MB of video before connecting to the audio socket, while
            // the feeder blocks writing video.
            sb.Append("-probesize 32 -analyzeduration 0 -f rawvideo -pix_fmt bgra -s ").Append(width).Append('x').Append(height);
            sb.Append(" -r ").Append(fps).Append(" -i tcp://127.0.0.1:").Append(vp).Append(' ');
            inputs.Add("0:v");
        }
        if (audioPort is { } ap)
        {
            sb.Append("-probesize 32 -analyzeduration 0 -f s16le -ar 48000 -ac 2 -i tcp://127.0.0.1:").Append(ap).Append(' ');
            // With both ports, input 0 is the video socket and input 1 the audio socket. With
            // audio alone, audio is input 0.
            var idx = videoPort is null ? 0 : 1;
            inputs.Add($"{idx}:a");
        }
        foreach (var m in inputs)
            sb.Append("-map ").Append(m).Append(' ');

        if (videoPort is not null)
        {
            // -g and -keyint_min equal fps, giving one keyframe per second. At 30 fps with
            // -hls_time 2, a segment can therefore cut on a keyframe about every two seconds.
            sb.Append("-c:v libx264 -preset ultrafast -tune zerolatency -pix_fmt yuv420p ");
            // Low-delay HLS for Cast: short GOP + no B-frames.
            sb.Append("-profile:v baseline -level 4.0 -bf 0 -g ").Append(fps);
            sb.Append(" -keyint_min ").Append(fps).Append(" -sc_threshold 0 ");
        }
        if (audioPort is not null)
        {
            sb.Append("-c:a aac -b:a 128k -ac 2 -ar 48000 ");
        }

        // This is a live sliding window of six roughly 2 second entries. Old segments are deleted
        // and no end tag is written.
        sb.Append("-f hls -hls_time 2 -hls_list_size 6 -hls_allow_cache 0 ");
        sb.Append("-hls_flags delete_segments+independent_segments+omit_endlist+program_date_time ");
        // Segments are written beside the playlist as seg0.ts, seg1.ts and so on.
        // WaitForPlaylistAsync looks for that .ts extension.
        sb.Append("-hls_segment_filename ").Append(Quote(Path.Combine(Path.GetDirectoryName(playlistPath) ?? ".", "seg%d.ts"))).Append(' ');
        sb.Append(Quote(playlistPath));
        return sb.ToString();
    }

    public async Task StartAsync(CancellationToken ct = default)
    {
        Directory.CreateDirectory(_dir);
        // The encoder's own source lets StopAsync cancel the stderr reader and the pending audio
        // accept; it is not linked to the caller's token, which may end with an HTTP request.
        _cts = new CancellationTokenSource();

        TcpListener? videoListener = null;
        TcpListener? audioListener = null;
        int? vPort = null, aPort = null;
        if (_withVideo)
        {
            // Port 0 lets the OS pick a free loopback port, which is then read back from
            // LocalEndpoint for the ffmpeg arguments.
            videoListener = new TcpListener(IPAddress.Loopback, 0);
            videoListener.Start();
            vPort = ((IPEndPoint)videoListener.LocalEndpoint).Port;
        }
        if (_withAudio)
        {
            audioListener = new TcpListener(IPAddress.Loopback, 0);
            audioListener.Start();
            aPort = ((IPEndPoint)audioListener.LocalEndpoint).Port;
        }

        var args = BuildArguments(PlaylistPath, vPort, aPort, _width, _height, _fps);
        _logger.LogInformation("Cast HLS encoder starting ({W}x{H}@{Fps}) {Dir}", _width, _height, _fps, _dir);

        var psi = new ProcessStartInfo
        {
            FileName = _ffmpegPath,
            Arguments = args,
            UseShellExecute = false,
            RedirectStandardError = true,
            CreateNoWindow = true,
            WorkingDirectory = _dir,
        };

        Process process;
        try
        {
            // If the start throws, both listeners are stopped so their ports do not stay open, and
            // the exception is rethrown.
            process = Process.Start(psi) ?? throw new InvalidOperationException("FFmpeg failed to start");
        }
        catch
        {
            videoListener?.Stop();
            audioListener?.Stop();
            throw;
        }
        _process = process;

        // stderr is redirected, so it has to be read continuously. DrainStderr does this on the
        // thread pool until the stream ends.
        _ = Task.Run(() => DrainStderr(process), _cts.Token);

        try
        {
            if (videoListener is not null)
            {
                using var acceptCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, ct);
                acceptCts.CancelAfter(TimeSpan.FromSeconds(8));
                // Only the video accept is awaited, bounded to 8 seconds; a timeout lands in the
                // catch below, which stops the encoder and reports the tail of ffmpeg's stderr.
                var tc = await videoListener.AcceptTcpClientAsync(acceptCts.Token).ConfigureAwait(false);
                tc.NoDelay = true;
                _videoStream = tc.GetStream();
                // Only one video connection is expected, so the listener closes right after
                // accepting it.
                try { videoListener.Stop(); } catch { }
            }

            if (audioListener is not null)
            {
                // The audio accept runs in the background, so StartAsync returns as soon as video
                // connects. Until it completes, _audioStream is null and SendAudio drops samples.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var tc = await audioListener.AcceptTcpClientAsync(_cts.Token).ConfigureAwait(false);
                        tc.NoDelay = true;
                        _audioStream = tc.GetStream();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(ex, "Cast HLS audio socket not connected");
                    }
                    finally
                    {
                        // One connection or none: the listener closes either way.
                        try { audioListener.Stop(); } catch { }
                    }
                });
            }

            // This is reached once video is accepted, or at once when there is no video. SendVideo
            // writes only while it is true.
            IsConnected = true;
        }
        catch (Exception ex)
        {
            // Only the 8 second bound (neither stop nor the caller cancelled) reads as a timeout;
            // the caller's cancellation and other failures keep their own exception.
            bool timedOut = ex is OperationCanceledException && !ct.IsCancellationRequested && !_cts.IsCancellationRequested;
            videoListener?.Stop();
            audioListener?.Stop();
            // timedOut must be read before this call, because StopAsync cancels _cts and
            // afterwards no failure would look like a timeout.
            await StopAsync().ConfigureAwait(false);
            if (!timedOut)
                throw;
            throw new TimeoutException("FFmpeg did not connect to the Cast HLS sockets. " + LastErrorSummary());
        }
    }

    /// <summary>Wait until ffmpeg has written HLS segments / playlist to disk.</summary>
    public async Task WaitForPlaylistAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        // Polls every 150 ms until the playlist names a segment. Read errors, such as a file
        // caught mid-write, are swallowed and retried on the next pass.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (File.Exists(PlaylistPath))
                {
                    var text = await File.ReadAllTextAsync(PlaylistPath, ct).ConfigureAwait(false);
                    if (text.Contains(".ts", StringComparison.OrdinalIgnoreCase) ||
                        text.Contains(".m4s", StringComparison.OrdinalIgnoreCase))
                        return;
                }
            }
            catch { }
            await Task.Delay(150, ct).ConfigureAwait(false);
        }
        // The message carries the stderr tail, so an ffmpeg failure shows up as the cause.
        throw new TimeoutException("HLS playlist was not produced in time. " + LastErrorSummary());
    }

    public void SendVideo(ReadOnlySpan<byte> bgra)
    {
        var vs = _videoStream;
        if (vs is null || !IsConnected) return;
        // One BGRA frame is width*height*4 bytes; for example, 1280x720 gives 3,686,400. Shorter
        // buffers are dropped and longer ones trimmed to one frame, which keeps the raw stream
        // frame-aligned.
        var expect = _width * _height * 4;
        if (bgra.Length < expect) return;
        lock (_videoGate)
        {
            // A failed write records the message and clears IsConnected, so later frames are
            // skipped until the encoder is restarted.
            try { vs.Write(bgra[..expect]); }
            catch (Exception ex) { LastError = ex.Message; IsConnected = false; }
        }
    }

    public void SendAudio(ReadOnlySpan<byte> pcm16)
    {
        var audio = _audioStream;
        if (audio is null || pcm16.IsEmpty) return;
        lock (_audioGate)
        {
            // Audio buffers are written as given, with no size check. Write errors are ignored and
            // leave both the stream and IsConnected unchanged.
            try { audio.Write(pcm16); }
            catch { }
        }
    }

    public async Task StopAsync()
    {
        // The flag is cleared first so senders stop. Cancelling ends a pending audio accept, and
        // disposing the streams closes ffmpeg's inputs.
        IsConnected = false;
        try { _cts?.Cancel(); } catch { }
        try { _videoStream?.Dispose(); } catch { }
        try { _audioStream?.Dispose(); } catch { }
        _videoStream = null;
        _audioStream = null;

        // Taking and nulling the process first means a second StopAsync call finds nothing left to
        // kill.
        var p = _process;
        _process = null;
        if (p is not null)
        {
            try
            {
                if (!p.HasExited)
                {
                    // Kills ffmpeg and any children it started, then waits up to 3 seconds. A
                    // timeout or other error is swallowed and the process is disposed anyway.
                    p.Kill(entireProcessTree: true);
                    await p.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                }
            }
            catch { }
            try { p.Dispose(); } catch { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Deletes the whole working directory, including the playlist and segments. Errors such as
        // files still held open are ignored.
        await StopAsync().ConfigureAwait(false);
        try
        {
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, recursive: true);
        }
        catch { }
    }

    public string LastErrorSummary()
    {
        lock (_stderrGate)
        {
            // With no stderr captured, this returns LastError or a fixed message. Otherwise it
            // returns the last three lines joined with " | ".
            if (_stderrTail.Count == 0)
                return string.IsNullOrEmpty(LastError) ? "Cast HLS encoder stopped" : LastError;
            return string.Join(" | ", _stderrTail.TakeLast(3));
        }
    }

    private void DrainStderr(Process process)
    {
        try
        {
            // Reads until end of stream, which comes when ffmpeg exits or the pipe closes. Lines
            // are stored trimmed, and the oldest is dropped past 24.
            while (!process.StandardError.EndOfStream)
            {
                var line = process.StandardError.ReadLine();
                if (string.IsNullOrWhiteSpace(line)) continue;
                lock (_stderrGate)
                {
                    _stderrTail.Add(line.Trim());
                    if (_stderrTail.Count > 24)
                        _stderrTail.RemoveAt(0);
                }
                _logger.LogDebug("cast hls: {Line}", line);
            }
        }
        catch { }
    }

    private static string Quote(string value)
    {
        // Already-quoted values pass through unchanged. Otherwise the value is wrapped in quotes
        // with inner quotes backslash-escaped, so a"b becomes "a\"b".
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
            return value;
        return "\"" + value.Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }
}
