/*
 * Sends mixed bus audio to one AirPlay speaker by starting a child sender process and streaming
 * 16-bit little-endian stereo PCM into its standard input. OpenAsync resolves the sender
 * executable and picks a target, either a literal host:port or a device found by an mDNS browse.
 * It then starts one of two sender variants, and both end in AfterStartAsync, which waits 400 ms,
 * checks that the child still runs, and starts WriteLoop. SubmitAudio converts each frame and
 * queues it in _pending, which WriteLoop drains on a background task. TeardownAsync runs on
 * failure and on dispose: it stops the loop, closes the command pipe, disposes the child, deletes
 * the FIFO and empties the queue.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelreLia.MediaNode.AirPlay;
using TelreLia.MediaNode.Graph;
using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.Sinks;

/// <summary>
/// Mix-bus audio out to AirPlay speakers via a child sender process. Audio is mixed **once**
/// (the shared bus); this sink subscribes to it and handles AirPlay output only — not per-speaker
/// mixing. Multiple AirPlay sinks each subscribe independently.
/// </summary>
public sealed class AirPlaySendSink : IMediaSink, IAsyncDisposable
{
    private readonly SinkDefinition _def;
    private readonly AirPlayBinaryProvider _provider;
    private readonly ILogger _logger;

    private AirPlaySidecar? _sidecar;
    private CancellationTokenSource? _cts;
    private Task? _writer;
    private string? _fifoPath;
    private StreamWriter? _cmdPipe;
    /// <summary>
    /// Built once for the graph-rate to AirPlay-rate case only; frames at any other non-AirPlay
    /// rate get a fresh resampler in SubmitAudio.
    /// </summary>
    private readonly LinearPcmResampler _toAirPlay = new(AirPlayPcm.Channels, AirPlayPcm.GraphRate, AirPlayPcm.AirPlayRate);
    /// <summary>
    /// Hand-off from SubmitAudio (producer) to WriteLoop (consumer); each entry is the encoded
    /// bytes of one submitted frame.
    /// </summary>
    private readonly ConcurrentQueue<byte[]> _pending = new();

    public AirPlaySendSink(SinkDefinition def, AirPlayBinaryProvider provider, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        _def = def;
        _provider = provider;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        Id = def.Id;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label!;
    }

    public string Id { get; }
    public string Kind => "airplay";
    public string Label { get; }
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }
    public VideoFrame? LastVideo { get; private set; }
    public AudioFrame? LastAudio { get; private set; }
    public AirPlayTarget? Target { get; private set; }

    public async Task OpenAsync(CancellationToken ct = default)
    {
        var send = _provider.ResolveSend();
        if (send is null)
        {
            Error = AirPlayBinaryProvider.SendMissingMessage();
            IsOpen = false;
            return;
        }

        try
        {
            // DeviceName wins, then Name, then Url; whitespace-only values are skipped, so if all
            // three are blank spec is null.
            var spec = FirstNonEmpty(_def.DeviceName, _def.Name, _def.Url);
            if (string.IsNullOrWhiteSpace(spec))
            { Error = "AirPlay output needs deviceName (discovered speaker / Apple TV, or host:port)"; IsOpen = false; return; }

            // A literal host:port is taken straight through; otherwise discover.
            AirPlayTarget target;
            if (AirPlayTargetParser.TryParse(spec, out var parsed))
            {
                target = parsed;
            }
            else
            {
                // A positive Port is reused as the browse time in milliseconds and clamped: Port
                // 100 gives 500 ms, 20000 gives 8000 ms, and 0 gives 2500 ms.
                var devices = await AirPlayDiscovery.BrowseAsync(
                    TimeSpan.FromMilliseconds(_def.Port > 0 ? Math.Clamp(_def.Port, 500, 8000) : 2500),
                    _logger, ct).ConfigureAwait(false);
                var device = AirPlayDiscovery.Find(devices, spec);
                if (device is null)
                {
                    // The error lists at most eight of the seen device names.
                    Error = devices.Count == 0
                        ? $"AirPlay device '{spec}' not found (mDNS browse returned none)"
                        : $"AirPlay device '{spec}' not found. Seen: {string.Join(", ", devices.Select(d => d.Name).Take(8))}";
                    IsOpen = false;
                    return;
                }
                target = new AirPlayTarget(device.Host, device.Port, device.Name);
            }
            Target = target;
            // The kind of sender executable decides the launch path: one variant takes its start
            // commands over a FIFO, the other takes only arguments.
            if (AirPlayBinaryProvider.IsMusicAssistantCli(send))
                await StartMusicAssistantAsync(send, target, ct).ConfigureAwait(false);
            else
                await StartRaopPlayAsync(send, target, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            IsOpen = false;
            _logger.LogWarning(ex, "AirPlay send '{Id}' degraded", Id);
            // Removes anything that was partly started, such as a child process or a FIFO, before
            // the exception leaves the sink closed.
            await TeardownAsync().ConfigureAwait(false);
        }
    }

    public void SubmitVideo(VideoFrame frame) => LastVideo = frame;

    public void SubmitAudio(AudioFrame frame)
    {
        LastAudio = frame;
        if (!IsOpen || _sidecar is null) return;
        // Any-rate, up/down-mixed input → a fixed 44.1 kHz STEREO s16le pipe.
        var stereo = AirPlayPcm.ToStereo(frame.Interleaved, frame.Channels);
        // A 48 kHz graph frame uses the cached resampler, a frame already at the AirPlay rate
        // passes through unchanged, and any other rate builds a one-off resampler.
        float[] resampled = frame.SampleRate == AirPlayPcm.AirPlayRate ? stereo
            : frame.SampleRate == AirPlayPcm.GraphRate ? _toAirPlay.Resample(stereo)              // cached 48k→44.1k resampler (no per-frame alloc)
            : new LinearPcmResampler(AirPlayPcm.Channels, frame.SampleRate, AirPlayPcm.AirPlayRate).Resample(stereo); // rare source rate: one-off allocation
        // Fewer than two samples is less than one stereo frame, so there is nothing to encode.
        if (resampled.Length < 2) return;
        var bytes = AirPlayPcm.EncodeS16Le(resampled);
        // Bound: a slow/back-pressured child drops its OLDEST block rather than growing the backlog.
        if (_pending.Count > 64) _pending.TryDequeue(out _);
        _pending.Enqueue(bytes);
    }

    public async ValueTask DisposeAsync()
    {
        IsOpen = false;
        await TeardownAsync().ConfigureAwait(false);
    }

    private async Task StartRaopPlayAsync(string exe, AirPlayTarget target, CancellationToken ct)
    {
        var args = new List<string> { "-v", "80", "-p", target.Port.ToString(), target.Host, "-" };
        _sidecar = AirPlaySidecar.Start(exe, args, true, false, null, null);
        await AfterStartAsync(ct).ConfigureAwait(false);
    }

    private async Task StartMusicAssistantAsync(string exe, AirPlayTarget target, CancellationToken ct)
    {
        // cli-raop takes its start time and action over a named FIFO.
        _fifoPath = AirPlayFifo.Create(Id);
        // These arguments announce AirPlayRate, 16-bit and 2 channels, which matches what
        // SubmitAudio encodes.
        var args = new List<string> { "--protocol", "auto", "--port", target.Port.ToString(),
            "--volume", "80", "--samplerate", AirPlayPcm.AirPlayRate.ToString(), "--bitdepth", "16", "--channels", "2", "--cmdpipe", _fifoPath, target.Host };
        _sidecar = AirPlaySidecar.Start(exe, args, true, false, null, null);
        // Opening the FIFO blocks until the child reads it, so write the start commands off-thread.
        _ = Task.Run(() =>
        {
            // If ct is already cancelled, this body never runs and no START command is written;
            // any failure here reaches only the debug log.
            try
            {
                // _cmdPipe is set from this background task, so TeardownAsync disposes whatever
                // writer exists when it runs.
                _cmdPipe = new StreamWriter(new FileStream(_fifoPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite));
                // The start time is 400 ms ahead, the same span that AfterStartAsync waits before
                // it checks the child.
                var startMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 400;
                _cmdPipe.WriteLine($"START_UNIX_MS={startMs}");
                _cmdPipe.WriteLine("ACTION=START");
                _cmdPipe.Flush();
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "AirPlay cmdpipe write failed");
            }
        }, ct);
        await AfterStartAsync(ct).ConfigureAwait(false);
    }

    private async Task AfterStartAsync(CancellationToken ct)
    {
        // Cancelling ct here throws, and OpenAsync's catch records the error and tears down.
        await Task.Delay(400, ct).ConfigureAwait(false);
        if (_sidecar is null || _sidecar.HasExited)
        {
            // Uses the child's stderr summary when there is one; otherwise it falls back to a
            // fixed message.
            Error = string.IsNullOrWhiteSpace(_sidecar?.StderrSummary())
                ? "AirPlay sender exited immediately"
                : _sidecar!.StderrSummary();
            IsOpen = false;
            await TeardownAsync().ConfigureAwait(false);
            return;
        }

        _cts = new CancellationTokenSource();
        // This token comes from a new source and not from ct, so the loop outlives the open call
        // and stops only through TeardownAsync.
        _writer = Task.Run(() => WriteLoop(_cts.Token), _cts.Token);
        IsOpen = true;
        Error = null;
        _logger.LogInformation("AirPlay send '{Id}' → {Host}:{Port} ({Name})",
            Id, Target?.Host, Target?.Port, Target?.DisplayName);
    }

    private async Task WriteLoop(CancellationToken ct)
    {
        var stdin = _sidecar?.StandardInput?.BaseStream;
        if (stdin is null) return;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // When the queue is empty, the loop polls every 5 ms; each block is flushed at
                // once so the child gets it without waiting for a buffer to fill.
                if (_pending.TryDequeue(out var block))
                {
                    await stdin.WriteAsync(block, ct).ConfigureAwait(false);
                    await stdin.FlushAsync(ct).ConfigureAwait(false);
                }
                else
                {
                    await Task.Delay(5, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // A failed write, for example after the child has exited, marks the sink closed so
            // SubmitAudio stops queuing.
            Error = ex.Message;
            IsOpen = false;
            _logger.LogWarning(ex, "AirPlay send '{Id}' stdin closed", Id);
        }
    }

    private async Task TeardownAsync()
    {
        try { _cts?.Cancel(); } catch { }
        if (_writer is not null)
        {
            // Waits up to 2 s for the loop to finish; a timeout or a fault is ignored and teardown
            // goes on.
            try { await _writer.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); } catch { }
            _writer = null;
        }
        _cts?.Dispose();
        _cts = null;
        try { _cmdPipe?.Dispose(); } catch { }
        _cmdPipe = null;
        if (_sidecar is not null)
        {
            await _sidecar.DisposeAsync().ConfigureAwait(false);
            _sidecar = null;
        }
        if (_fifoPath is not null)
        {
            try { File.Delete(_fifoPath); } catch { }
            _fifoPath = null;
        }
        // Emptying the queue keeps old audio from being written after a later open.
        while (_pending.TryDequeue(out _)) { }
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, or null if none is found.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        return null;
    }
}
