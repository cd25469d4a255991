using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// One ffmpeg child process that decodes an input (URL, file or SDP) into raw BGRA video frames of
/// exactly outputWidth×outputHeight and s16le 48 kHz stereo audio blocks, raised as events on
/// reader threads. Video comes on ffmpeg's stdout and audio on a loopback TCP socket, both through
/// one tee output whose branches may fail alone, so media lacking either stream still plays.
/// </summary>
public sealed class FfmpegRawIngest : IAsyncDisposable
{
    /// <summary>Sample frames per audio block: 1/30 s at 48 kHz, about one graph tick.</summary>
    private const int AudioBlockFrames = 1600;

    /// <summary>No bytes for this long after data started counts as a stalled stream.</summary>
    private static readonly TimeSpan StallAfter = TimeSpan.FromSeconds(10);

    private readonly string _ffmpegPath;
    private readonly string _input;
    private readonly ILogger _logger;
    private readonly int _width;
    private readonly int _height;
    private readonly string? _extraInputArgs;
    private readonly bool _maintainAspectRatio;
    private readonly bool _wantsVideo;
    private readonly bool _wantsAudio;
    private readonly bool _allowAudioOnlyMedia;
    private readonly CancellationTokenSource _life = new();

    private FfmpegProcess? _process;
    private Task _readers = Task.CompletedTask;
    private long _lastDataTicks; // 0 until the first byte arrives
    private int _faulted;
    private volatile bool _disposed;

    /// <summary>
    /// The order is fixed by AirPlayReceiveSource, which passes all ten positionally; the names of
    /// the last seven are fixed by the named arguments of FfmpegReceiveSource and CastReceiveSource.
    /// </summary>
    /// <param name="extraInputArgs">Whitespace-separated input options placed before <c>-i</c>.</param>
    /// <param name="allowAudioOnlyMedia">Media without a video stream runs audio-only instead of faulting.</param>
    public FfmpegRawIngest(
        string ffmpegPath,
        string input,
        ILogger logger,
        int outputWidth,
        int outputHeight,
        string? extraInputArgs,
        bool maintainAspectRatio,
        bool wantsVideo,
        bool wantsAudio,
        bool allowAudioOnlyMedia)
    {
        _ffmpegPath = ffmpegPath;
        _input = input;
        _logger = logger ?? NullLogger.Instance;
        _width = Math.Max(2, outputWidth);
        _height = Math.Max(2, outputHeight);
        _extraInputArgs = extraInputArgs;
        _maintainAspectRatio = maintainAspectRatio;
        _wantsVideo = wantsVideo;
        _wantsAudio = wantsAudio;
        _allowAudioOnlyMedia = allowAudioOnlyMedia;
    }

    public event Action<IngestVideoFrame>? VideoReceived;
    public event Action<IngestAudioFrame>? AudioReceived;

    /// <summary>Raised once when the session ends abnormally (EOF, exit, stall).</summary>
    public event Action<string>? Faulted;

    /// <summary>
    /// Returns once ffmpeg is spawned, without waiting for a frame: AirPlay feeds the input only
    /// afterwards. The readers run on their own lifetime, not on <paramref name="ct"/>.
    /// </summary>
    public Task StartAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_process is not null)
            throw new InvalidOperationException("FFmpeg ingest already started");

        var audioPort = 0;
        var audioListener = _wantsAudio ? FfmpegProcess.Listen(out audioPort) : null;
        try
        {
            var args = BuildArguments(audioListener is null ? null : audioPort);
            _process = FfmpegProcess.Start(_ffmpegPath, args, readStdout: true, _logger, "ffmpeg ingest");
        }
        catch
        {
            audioListener?.Stop();
            throw;
        }

        var p = _process;
        var video = _wantsVideo ? Task.Run(() => ReadVideoAsync(p.StandardOutput)) : Task.CompletedTask;
        var audio = audioListener is null ? Task.CompletedTask : Task.Run(() => ReadAudioAsync(p, audioListener));
        _readers = Task.WhenAll(video, audio);
        _ = SuperviseAsync(p, _readers);
        return Task.CompletedTask;
    }

    /// <summary>Completes when ffmpeg exits; throws OperationCanceledException when cancelled.</summary>
    public Task WaitForExitAsync(CancellationToken ct) =>
        (_process?.Exited ?? Task.CompletedTask).WaitAsync(ct);

    /// <summary>The tail of ffmpeg's stderr.</summary>
    public string LastErrorSummary() => _process?.LastErrorSummary("FFmpeg ingest stopped") ?? "FFmpeg ingest not started";

    /// <summary>Kills the process tree and stops the readers; no event is raised after it returns.</summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;
        try { _life.Cancel(); } catch { }
        if (_process is not null)
            await _process.KillAsync().ConfigureAwait(false);
        try { await _readers.WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false); } catch { }
    }

    internal List<string> BuildArguments(int? audioPort)
    {
        var a = new List<string> { "-hide_banner", "-nostdin", "-nostats", "-loglevel", "warning" };
        if (!string.IsNullOrWhiteSpace(_extraInputArgs))
            a.AddRange(_extraInputArgs.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Files and HTTP media decode faster than real time; live protocols pace themselves.
        if (IsNonLive(_input, _extraInputArgs))
            a.Add("-re");
        a.AddRange(["-i", _input]);

        var branches = new List<string>();
        if (_wantsVideo)
        {
            // Without allowAudioOnlyMedia a missing video stream is fatal ("matches no streams").
            a.AddRange(["-map", _allowAudioOnlyMedia ? "0:v:0?" : "0:v:0"]);
            var vf = _maintainAspectRatio
                ? $"scale={_width}:{_height}:force_original_aspect_ratio=decrease,pad={_width}:{_height}:(ow-iw)/2:(oh-ih)/2,setsar=1,format=bgra"
                : $"scale={_width}:{_height},setsar=1,format=bgra";
            a.AddRange(["-vf", vf, "-c:v", "rawvideo", "-pix_fmt", "bgra"]);
            branches.Add("[select=v:f=rawvideo:onfail=ignore]pipe:1");
        }
        if (audioPort is { } ap)
        {
            a.AddRange(["-map", "0:a:0?", "-c:a", "pcm_s16le", "-ac", "2", "-ar", "48000"]);
            branches.Add($"[select=a:f=s16le:onfail=ignore]tcp://127.0.0.1:{ap}");
        }
        a.AddRange(["-f", "tee", string.Join('|', branches)]);
        return a;
    }

    /// <summary>True for files and http(s) inputs; false for live protocols and SDP sessions.</summary>
    internal static bool IsNonLive(string input, string? extraInputArgs)
    {
        if ((extraInputArgs ?? "").Contains("sdp", StringComparison.OrdinalIgnoreCase) ||
            input.EndsWith(".sdp", StringComparison.OrdinalIgnoreCase))
            return false;
        return StreamUrl.Scheme(input) is "" or "http" or "https" or "file";
    }

    private async Task ReadVideoAsync(Stream stdout)
    {
        var size = _width * _height * 4;
        var ct = _life.Token;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var buf = new byte[size];
                await stdout.ReadExactlyAsync(buf, ct).ConfigureAwait(false);
                Touch();
                if (_disposed) return;
                VideoReceived?.Invoke(new IngestVideoFrame { Bgra = buf, Width = _width, Height = _height });
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            // end of the video stream: the supervisor decides whether that is a fault
        }
    }

    private async Task ReadAudioAsync(FfmpegProcess p, TcpListener listener)
    {
        // ffmpeg opens its outputs only once the input is probed, which can take as long as a
        // publisher takes to arrive, so the accept waits for as long as the process lives.
        var stream = await p.AcceptAsync(listener, Timeout.InfiniteTimeSpan, _life.Token).ConfigureAwait(false);
        if (stream is null)
            return;
        var ct = _life.Token;
        try
        {
            await using var _ = stream.ConfigureAwait(false);
            while (!ct.IsCancellationRequested)
            {
                var buf = new byte[AudioBlockFrames * 4];
                await stream.ReadExactlyAsync(buf, ct).ConfigureAwait(false);
                Touch();
                if (_disposed) return;
                AudioReceived?.Invoke(new IngestAudioFrame { Pcm16 = buf, Channels = 2, SampleRate = 48000, SampleCount = AudioBlockFrames });
            }
        }
        catch (Exception ex) when (ex is EndOfStreamException or IOException or OperationCanceledException or ObjectDisposedException)
        {
            // end of the audio stream
        }
    }

    private void Touch() => Interlocked.Exchange(ref _lastDataTicks, DateTime.UtcNow.Ticks);

    /// <summary>
    /// Faults when ffmpeg exits or every reader has ended, or when data stops for StallAfter
    /// (a stalled stream is killed so WaitForExitAsync completes as well).
    /// </summary>
    private async Task SuperviseAsync(FfmpegProcess p, Task readers)
    {
        var ended = Task.WhenAny(p.Exited, readers);
        try
        {
            while (!ended.IsCompleted)
            {
                await Task.WhenAny(ended, Task.Delay(1000, _life.Token)).ConfigureAwait(false);
                if (_life.IsCancellationRequested)
                    return;
                // Before any data arrives the wait is the caller's (listen waits for a publisher).
                var last = Interlocked.Read(ref _lastDataTicks);
                if (!ended.IsCompleted && last != 0 && DateTime.UtcNow - new DateTime(last) > StallAfter)
                {
                    Fault("FFmpeg stream stalled");
                    await p.KillAsync().ConfigureAwait(false);
                    return;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        Fault("FFmpeg ingest ended: " + p.LastErrorSummary("stream closed"));
    }

    private void Fault(string msg)
    {
        if (_disposed || Interlocked.Exchange(ref _faulted, 1) != 0)
            return;
        _logger.LogInformation("FFmpeg ingest fault: {Msg}", msg);
        Faulted?.Invoke(msg);
    }
}
