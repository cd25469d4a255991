using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media;

/// <summary>
/// One ffmpeg child process as the ingest and the publisher run it (the way CastHlsEncoder does):
/// no stdin, stderr drained into a short tail, loopback TCP sockets for the extra streams, and a
/// kill of the whole process tree on stop.
/// </summary>
internal sealed class FfmpegProcess
{
    private readonly Process _process;
    private readonly ILogger _logger;
    private readonly string _tag;
    private readonly List<string> _stderrTail = [];
    private readonly TaskCompletionSource _exited = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private FfmpegProcess(Process process, ILogger logger, string tag)
    {
        _process = process;
        _logger = logger;
        _tag = tag;
    }

    /// <summary>Completes when ffmpeg has exited and its stderr is fully read.</summary>
    public Task Exited => _exited.Task;

    public Stream StandardOutput => _process.StandardOutput.BaseStream;

    /// <summary>Spawns ffmpeg; throws when it cannot start.</summary>
    public static FfmpegProcess Start(string ffmpegPath, IEnumerable<string> args, bool readStdout, ILogger logger, string tag)
    {
        var psi = new ProcessStartInfo
        {
            FileName = ffmpegPath,
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = readStdout,
            CreateNoWindow = true,
        };
        foreach (var a in args)
            psi.ArgumentList.Add(a);
        logger.LogDebug("{Tag}: {Exe} {Args}", tag, ffmpegPath, string.Join(' ', psi.ArgumentList));
        var p = Process.Start(psi) ?? throw new InvalidOperationException("FFmpeg failed to start");
        var fp = new FfmpegProcess(p, logger, tag);
        _ = Task.Run(fp.DrainStderrAsync);
        return fp;
    }

    /// <summary>A loopback listener on a free port, for a socket ffmpeg connects to.</summary>
    public static TcpListener Listen(out int port)
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        port = ((IPEndPoint)l.LocalEndpoint).Port;
        return l;
    }

    /// <summary>
    /// Accepts ffmpeg's one connection and closes the listener; null when ffmpeg exits, the
    /// timeout passes or the token is cancelled first.
    /// </summary>
    public async Task<NetworkStream?> AcceptAsync(TcpListener listener, TimeSpan timeout, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeout);
        try
        {
            var accept = listener.AcceptTcpClientAsync(cts.Token).AsTask();
            var first = await Task.WhenAny(accept, Exited).ConfigureAwait(false);
            if (first != accept)
                return null;
            var tc = await accept.ConfigureAwait(false);
            tc.NoDelay = true;
            return tc.GetStream();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "{Tag}: socket not connected", _tag);
            return null;
        }
        finally
        {
            try { listener.Stop(); } catch { }
        }
    }

    /// <summary>The three most recent stderr lines joined with " | ", or the fallback when none.</summary>
    public string LastErrorSummary(string fallback)
    {
        lock (_stderrTail)
            return _stderrTail.Count == 0 ? fallback : string.Join(" | ", _stderrTail.TakeLast(3));
    }

    /// <summary>Kills the process tree and waits at most 3 s for it.</summary>
    public async Task KillAsync()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
                await _process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3)).ConfigureAwait(false);
            }
        }
        catch
        {
            // ignore: already gone, or it did not die within the wait
        }
        try { _process.Dispose(); } catch { }
    }

    private async Task DrainStderrAsync()
    {
        try
        {
            string? line;
            while ((line = await _process.StandardError.ReadLineAsync().ConfigureAwait(false)) is not null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                lock (_stderrTail)
                {
                    _stderrTail.Add(line.Trim());
                    // Only the 24 most recent non-blank lines are kept.
                    if (_stderrTail.Count > 24)
                        _stderrTail.RemoveAt(0);
                }
                _logger.LogDebug("{Tag}: {Line}", _tag, line);
            }
            await _process.WaitForExitAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignore: the process was disposed while draining
        }
        _exited.TrySetResult();
    }
}
