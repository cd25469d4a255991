using System.Net.Sockets;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Io.Media;
using TelreLia.Io.Media.Ingest;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// One ffmpeg child process fed raw BGRA video (and s16le 48 kHz stereo audio when asked) over
/// loopback TCP inputs, as CastHlsEncoder feeds it, that encodes H.264/AAC and publishes to a URL
/// with the muxer its scheme calls for.
/// </summary>
public sealed class FfmpegRawPublish : IAsyncDisposable
{
    private readonly string _ffmpegPath;
    private readonly string _url;
    private readonly ILogger _logger;
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly bool _withAudio;
    private readonly CancellationTokenSource _life = new();

    // Small queues with the oldest entry dropped keep SendVideo/SendAudio from ever blocking on a
    // slow encoder or network.
    private readonly Channel<byte[]> _video = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(3) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
    private readonly Channel<byte[]> _audio = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(16) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

    private FfmpegProcess? _process;
    private volatile bool _videoConnected;
    private volatile bool _audioConnected;

    public FfmpegRawPublish(string ffmpegPath, string url, ILogger logger, int width, int height, int fps, bool withAudio)
    {
        _ffmpegPath = ffmpegPath;
        _url = url;
        _logger = logger ?? NullLogger.Instance;
        _width = width;
        _height = height;
        _fps = fps;
        _withAudio = withAudio;
    }

    /// <summary>
    /// True while ffmpeg is connected to its video input and has not exited. ffmpeg opens the URL
    /// only after it has read some input, so this says nothing yet about the remote end.
    /// </summary>
    public bool IsConnected => _videoConnected && _process is { Exited.IsCompleted: false };

    /// <summary>
    /// Spawns ffmpeg and waits (at most 8 s) for it to connect to the video socket. Returns
    /// without throwing when it does not connect; IsConnected then stays false.
    /// </summary>
    public async Task StartAsync(CancellationToken ct)
    {
        var videoListener = FfmpegProcess.Listen(out var videoPort);
        var audioPort = 0;
        var audioListener = _withAudio ? FfmpegProcess.Listen(out audioPort) : null;
        FfmpegProcess p;
        try
        {
            p = FfmpegProcess.Start(_ffmpegPath, BuildArguments(videoPort, _withAudio ? audioPort : null), readStdout: false, _logger, "ffmpeg publish");
        }
        catch
        {
            videoListener.Stop();
            audioListener?.Stop();
            throw;
        }
        _process = p;
        _logger.LogInformation("FFmpeg publish starting ({W}x{H}@{Fps}) to {Url}", _width, _height, _fps, _url);

        // ffmpeg opens its inputs in order and probes the video before it connects to the audio
        // socket, so only the video accept is awaited.
        if (audioListener is not null)
            _ = Task.Run(async () =>
            {
                var s = await p.AcceptAsync(audioListener, Timeout.InfiniteTimeSpan, _life.Token).ConfigureAwait(false);
                if (s is null) return;
                _audioConnected = true;
                await PumpAsync(_audio.Reader, s).ConfigureAwait(false);
            });

        using var startCts = CancellationTokenSource.CreateLinkedTokenSource(ct, _life.Token);
        var vs = await p.AcceptAsync(videoListener, TimeSpan.FromSeconds(8), startCts.Token).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (vs is null)
            return;
        _videoConnected = true;
        _ = Task.Run(() => PumpAsync(_video.Reader, vs));
    }

    /// <summary>The tail of ffmpeg's stderr.</summary>
    public string? LastErrorSummary() =>
        _process?.LastErrorSummary(IsConnected ? "" : "FFmpeg did not connect to its inputs") ?? "FFmpeg publish not started";

    /// <summary>One width×height BGRA frame; never blocks, and does nothing when not connected.</summary>
    public void SendVideo(ReadOnlySpan<byte> bgra)
    {
        var expect = _width * _height * 4;
        // Shorter frames are dropped and longer ones cut, so the raw stream stays frame-aligned.
        if (!IsConnected || bgra.Length < expect)
            return;
        _video.Writer.TryWrite(bgra[..expect].ToArray());
    }

    /// <summary>Interleaved s16le samples; never blocks, and does nothing when not connected.</summary>
    public void SendAudio(ReadOnlySpan<byte> pcm16le)
    {
        if (!_audioConnected || !IsConnected || pcm16le.IsEmpty)
            return;
        _audio.Writer.TryWrite(pcm16le.ToArray());
    }

    public async ValueTask DisposeAsync()
    {
        _videoConnected = false;
        _audioConnected = false;
        _video.Writer.TryComplete();
        _audio.Writer.TryComplete();
        // A file gets its trailer (moov atom, cues) only when ffmpeg reads end of input and exits
        // on its own: the feeders drain and close their sockets, and ffmpeg gets a few seconds.
        // Network publishing is killed at once.
        if (_process is not null && StreamUrl.Scheme(_url) is "" or "file")
            await Task.WhenAny(_process.Exited, Task.Delay(TimeSpan.FromSeconds(5))).ConfigureAwait(false);
        try { _life.Cancel(); } catch { }
        if (_process is not null)
            await _process.KillAsync().ConfigureAwait(false);
    }

    internal List<string> BuildArguments(int videoPort, int? audioPort)
    {
        var a = new List<string>
        {
            "-hide_banner", "-nostdin", "-nostats", "-loglevel", "warning",
            "-f", "rawvideo", "-pix_fmt", "bgra", "-s", $"{_width}x{_height}", "-r", _fps.ToString(),
            "-i", $"tcp://127.0.0.1:{videoPort}",
        };
        if (audioPort is { } ap)
            a.AddRange(["-f", "s16le", "-ar", "48000", "-ac", "2", "-i", $"tcp://127.0.0.1:{ap}"]);
        a.AddRange(["-map", "0:v"]);
        if (audioPort is not null)
            a.AddRange(["-map", "1:a"]);
        a.AddRange(["-c:v", "libx264", "-preset", "veryfast", "-tune", "zerolatency", "-pix_fmt", "yuv420p",
            "-g", (2 * _fps).ToString(), "-bf", "0"]);
        if (audioPort is not null)
            a.AddRange(["-c:a", "aac", "-b:a", "128k"]);
        a.AddRange(MuxerArgs(_url));
        a.Add(_url);
        return a;
    }

    /// <summary>The muxer from the URL scheme alone: flv for RTMP, MPEG-TS for SRT/UDP, RTSP over TCP.</summary>
    internal static string[] MuxerArgs(string url)
    {
        return StreamUrl.Scheme(url) switch
        {
            "rtmp" or "rtmps" => ["-f", "flv"],
            "srt" or "udp" => ["-f", "mpegts"],
            "rtsp" => ["-f", "rtsp", "-rtsp_transport", "tcp"],
            _ => [],
        };
    }

    private async Task PumpAsync(ChannelReader<byte[]> reader, NetworkStream stream)
    {
        try
        {
            await using var _ = stream.ConfigureAwait(false);
            await foreach (var buf in reader.ReadAllAsync(_life.Token).ConfigureAwait(false))
                await stream.WriteAsync(buf, _life.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException or SocketException)
        {
            // ffmpeg closed the socket (it exited) or we are stopping
        }
    }
}
