namespace TelreLia.MediaNode.AirPlay;

using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

/// <summary>
/// A spawned helper process with its stderr drained in the background; the last
/// lines are kept for diagnostics.
/// </summary>
internal sealed class AirPlaySidecar : IAsyncDisposable
{
    private Process? _process;
    private readonly List<string> _stderr = new();
    private readonly object _gate = new();

    private AirPlaySidecar(Process process)
    {
        _process = process;
    }

    /// <summary>
    /// Also true after StopAsync, which clears the process.
    /// </summary>
    public bool HasExited => _process is not { } proc || proc.HasExited;

    public int? ExitCode
    {
        get
        {
            var proc = _process;
            if (proc is null || !proc.HasExited)
                return null;
            return proc.ExitCode;
        }
    }

    public StreamWriter? StandardInput => _process?.StandardInput;

    public Stream? StandardOutput => _process?.StandardOutput.BaseStream;

    public static AirPlaySidecar Start(
        string fileName,
        IEnumerable<string> arguments,
        bool redirectInput,
        bool redirectOutput,
        IReadOnlyDictionary<string, string>? extraEnv = null,
        ILogger? logger = null)
    {
        var psi = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardInput = redirectInput,
            RedirectStandardOutput = redirectOutput,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(fileName)) ?? Environment.CurrentDirectory,
        };
        foreach (var arg in arguments)
            psi.ArgumentList.Add(arg);
        // Extra variables are applied last, so they override the provider's environment.
        foreach (var (key, value) in AirPlayBinaryProvider.SidecarEnvironment(fileName))
            psi.Environment[key] = value;
        if (extraEnv is not null)
        {
            foreach (var (key, value) in extraEnv)
                psi.Environment[key] = value;
        }

        var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start " + fileName);
        // AutoFlush makes each write reach the child promptly. A child that already exited can
        // make this throw, which is ignored.
        try
        {
            if (redirectInput)
                proc.StandardInput.AutoFlush = true;
        }
        catch { }

        var sidecar = new AirPlaySidecar(proc);
        // Stderr must be drained, or a chatty child blocks once the pipe buffer fills. The loop
        // ends when the stream closes.
        _ = Task.Run(() => sidecar.DrainStderr(proc, logger ?? NullLogger.Instance));
        return sidecar;
    }

    /// <summary>The last few stderr lines, joined for a log or status message.</summary>
    public string StderrSummary()
    {
        lock (_gate)
        {
            if (_stderr.Count == 0)
                return "";
            return string.Join(" | ", _stderr.TakeLast(4));
        }
    }

    /// <summary>
    /// Idempotent: the process reference is cleared first, so repeated or concurrent calls find
    /// null and return.
    /// </summary>
    public async Task StopAsync()
    {
        var proc = _process;
        _process = null;
        if (proc is null)
            return;
        try
        {
            if (!proc.HasExited)
            {
                // Closing stdin first gives the child an EOF; the kill follows immediately
                // regardless.
                try { proc.StandardInput?.Close(); }
                catch { }
                proc.Kill(true);
                // Kill(true) ends the whole process tree. The wait is capped at 3 s, and a timeout
                // throws into the catch below so disposal still happens.
                await proc.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
        }
        catch { }

        try { proc.Dispose(); }
        catch { }
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private void DrainStderr(Process process, ILogger logger)
    {
        try
        {
            while (!process.StandardError.EndOfStream)
            {
                var line = process.StandardError.ReadLine();
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                var trimmed = line.Trim();
                lock (_gate)
                {
                    _stderr.Add(trimmed);
                    // Keeps only the last 32 lines; StderrSummary shows the last 4 of them.
                    if (_stderr.Count > 32)
                        _stderr.RemoveAt(0);
                }

                if (LooksImportant(trimmed))
                    logger.LogInformation("UxPlay: {Line}", trimmed);
                else
                    logger.LogDebug("UxPlay: {Line}", trimmed);
            }
        }
        catch { }
    }

    private static bool LooksImportant(string line)
        => line.Contains("error", StringComparison.OrdinalIgnoreCase) ||
           line.Contains("client", StringComparison.OrdinalIgnoreCase) ||
           line.Contains("connect", StringComparison.OrdinalIgnoreCase) ||
           line.Contains("GStreamer", StringComparison.OrdinalIgnoreCase) ||
           line.Contains("RTP", StringComparison.OrdinalIgnoreCase);
}

/// <summary>Argument construction for UxPlay (unit-testable, no process spawn).</summary>
internal static class AirPlayUxPlayArgs
{
    /// <summary>
    /// Arguments for a UxPlay sidecar — public name, loopback RTP port for audio,
    /// optional loopback RTP port for video (<c>-vrtp</c>; otherwise <c>-vs 0</c>) and an
    /// optional RTSP base port, which is passed only when it lies in 1025–65532.
    /// </summary>
    public static List<string> Build(string name, int audioPort, int? videoPort, int? rtspBasePort)
    {
        var args = new List<string>
        {
            "-n", name, "-nh",
            "-vsync", "no",
            "-nohold",
            "-artp", $"pt=96 ! udpsink host=127.0.0.1 port={audioPort} sync=false async=false"
        };
        // Without a video port UxPlay is told not to open a video sink.
        if (videoPort is int vp)
            args.AddRange(["-vrtp", $"config-interval=1 pt=96 ! udpsink host=127.0.0.1 port={vp} sync=false async=false"]);
        else
            args.AddRange(["-vs", "0"]);

        if (rtspBasePort is int basePort)
        {
            // The range leaves room for UxPlay's consecutive ports above the base; values outside
            // it are dropped silently and UxPlay keeps its own default.
            if (basePort > 1024 && basePort < 65533)
                args.AddRange(["-p", basePort.ToString()]);
        }
        return args;
    }
}

/// <summary>Reserves a temp path for a FIFO; on POSIX the FIFO is created with mkfifo.</summary>
internal static class AirPlayFifo
{
    public static string Create(string id)
    {
        // The GUID keeps paths unique per call, and sanitising keeps the id from adding path
        // separators.
        var path = Path.Combine(Path.GetTempPath(), $"bp-airplay-{Sanitize(id)}-{Guid.NewGuid():N}.fifo");
        if (OperatingSystem.IsWindows())
            return path; // nothing is created on Windows

        // POSIX: create a real FIFO at the target path.
        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "mkfifo",
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true,
            };
            psi.ArgumentList.Add(path);
            using var proc = Process.Start(psi);
            // The exit code and stderr are not checked, so the returned path may not exist if
            // mkfifo failed or took longer than 2 s.
            proc?.WaitForExit(2000);
        }
        catch
        {
            // mkfifo unavailable — the path is returned regardless.
        }
        return path;
    }

    private static string Sanitize(string id)
    {
        var sb = new System.Text.StringBuilder(id.Length);
        foreach (var c in id)
            sb.Append(char.IsLetterOrDigit(c) ? c : '_');
        return sb.ToString();
    }
}

/// <summary>
/// Loopback RTP relay for one UxPlay stream. Binds an ephemeral 127.0.0.1 port (published via
/// <see cref="ListenPort"/>) and forwards each datagram unchanged to a local FFmpeg port once
/// forwarding has started; datagrams arriving before that are held (bounded) and flushed then.
/// </summary>
internal sealed class AirPlayUdpPump : IAsyncDisposable
{
    // Listen socket is 127.0.0.1:0; _out is created when forwarding starts.
    private readonly UdpClient _listen;
    /// <summary>
    /// Forwarding always targets loopback, to the FFmpeg port given at construction.
    /// </summary>
    private readonly IPEndPoint _dest;
    private UdpClient? _out;
    private bool _forwarding;
    private readonly object _gate = new();
    private readonly List<byte[]> _hold = [];

    public AirPlayUdpPump(int ffmpegPort)
    {
        _listen = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _dest = new IPEndPoint(IPAddress.Loopback, ffmpegPort);
        ListenPort = ((IPEndPoint)_listen.Client.LocalEndPoint!).Port;
    }

    /// <summary>Loopback port the sender is pointed at.</summary>
    public int ListenPort { get; }

    /// <summary>Datagrams received since start — media flow watchdog input.</summary>
    public long PacketsReceived { get; private set; }

    /// <summary>
    /// Loops until cancelled or disposed. onFirstPacket fires once per RunAsync call, outside the
    /// lock.
    /// </summary>
    public async Task RunAsync(Action onFirstPacket, CancellationToken ct)
    {
        var signaled = false;
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult datagram;
            try { datagram = await _listen.ReceiveAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }

            var signal = false;
            byte[]? outBuf = null;
            lock (_gate)
            {
                PacketsReceived++;
                if (_forwarding && _out is not null)
                    outBuf = datagram.Buffer; // whole packet: ffmpeg strips the RTP header itself
                else if (_hold.Count < 192) // bounded backlog before forwarding starts
                    _hold.Add(datagram.Buffer.ToArray());
                if (!signaled)
                {
                    signaled = true;
                    signal = true;
                }
            }

            if (signal)
                onFirstPacket();

            if (outBuf is not null)
            {
                // Sent outside the lock so a slow send does not block StartForwarding. Once
                // forwarding is on, _out is never cleared before dispose.
                try { await _out!.SendAsync(outBuf, outBuf.Length, _dest).ConfigureAwait(false); }
                catch { }
            }
        }
    }

    /// <summary>Begin forwarding to the FFmpeg port on 127.0.0.1, flushing held datagrams first.</summary>
    public void StartForwarding()
    {
        lock (_gate)
        {
            // Flushing inside the lock sends held packets before any live packet, keeping RTP
            // order.
            _out ??= new UdpClient();
            _forwarding = true;
            foreach (var held in _hold)
            {
                try { _out.Send(held, held.Length, _dest); }
                catch { }
            }
            _hold.Clear();
        }
    }

    /// <summary>Stop forwarding; later datagrams are held again until forwarding restarts.</summary>
    public void PauseForwarding()
    {
        lock (_gate)
        {
            _forwarding = false;
        }
    }

    /// <summary>
    /// Disposing the listener ends a pending RunAsync receive via the ObjectDisposedException
    /// branch.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        try { _listen.Dispose(); }
        catch { }
        try { _out?.Dispose(); }
        catch { }
        return ValueTask.CompletedTask;
    }
}
