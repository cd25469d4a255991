/*
 * Runs an AirPlay receiver as an external process and exposes the newest decoded audio and video
 * frame for polling. OpenAsync tries UxPlay first. UxPlay sends RTP PCM audio to a loopback UDP
 * socket and, when an FFmpeg path is set, H.264 RTP to a pump that relays it to an FFmpeg ingest
 * described by a temporary SDP file. If UxPlay fails, OpenAsync falls back to shairport-sync and
 * reads raw PCM from its standard output. Background loops share one cancellation token and store
 * each latest frame under `_gate`, where TryGetVideo and TryGetAudio read it. TeardownAsync
 * cancels the loops, waits for them, then releases every resource, on failure as well as on
 * dispose.
 */
using System.Net;
using System.Net.Sockets;
using TelreLia.MediaNode.AirPlay;
using TelreLia.MediaNode.Graph;
using TelreLia.Io.Audio.Aes67;
using TelreLia.Io.Media.Ingest;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Sources;

/// <summary>AirPlay receive via UxPlay: video H.264→BGRA via FFmpeg, audio PCM→48 kHz float via UDP; shairport-sync audio fallback.</summary>
public sealed class AirPlayReceiveSource : IMediaSource
{
    private readonly SourceDefinition _def;
    private readonly AirPlayBinaryProvider _provider;
    private readonly string? _ffmpegPath;
    private readonly ILogger _logger;

    /// <summary>
    /// The running receiver process; the video ingest loop keeps restarting FFmpeg only while this
    /// has not exited.
    /// </summary>
    private AirPlaySidecar? _sidecar;
    private AirPlayUdpPump? _videoPump;
    private FfmpegRawIngest? _videoIngest;
    private UdpClient? _audioUdp;
    private CancellationTokenSource? _cts;
    private Task? _audioLoop;
    private Task? _videoPumpLoop;
    private Task? _videoIngestLoop;
    /// <summary>
    /// Temporary SDP file that tells FFmpeg which local port carries the H.264 RTP; it is deleted
    /// in TeardownAsync.
    /// </summary>
    private string? _sdpPath;
    private int _ffmpegVideoPort;

    /// <summary>
    /// Only the newest frame of each kind is kept; a new one replaces it, so a slow reader skips
    /// frames rather than queueing them.
    /// </summary>
    private VideoFrame? _video;
    private AudioFrame? _audio;
    private bool _loggedFirstFrame;
    private readonly object _gate = new();
    /// <summary>
    /// One resampler serves both audio loops; each open runs only one of them.
    /// </summary>
    private readonly LinearPcmResampler _toGraph = new(AirPlayPcm.Channels, AirPlayPcm.AirPlayRate, AirPlayPcm.GraphRate);
    /// <summary>
    /// Continuations run asynchronously so that completing this from the pump's packet callback
    /// does not run the ingest loop inline on the pump's thread. Each UxPlay open starts a new one.
    /// </summary>
    private TaskCompletionSource _videoRtpReady = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public AirPlayReceiveSource(SourceDefinition def, AirPlayBinaryProvider provider, string? ffmpegPath, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        _def = def;
        _provider = provider;
        _ffmpegPath = ffmpegPath;
        _logger = logger ?? NullLogger.Instance;
        Id = def.Id;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        // Example: Name empty and Label "Studio" gives "Studio"; Name and Label both empty gives
        // "BPMediaNode".
        ReceiverName = string.IsNullOrWhiteSpace(def.Name)
            ? (string.IsNullOrWhiteSpace(def.Label) ? "BPMediaNode" : def.Label)
            : def.Name!;
    }

    public string Id { get; }
    public string Kind => "airplay";
    public string Label { get; }
    public string ReceiverName { get; }
    /// <summary>
    /// Becomes true with the first decoded frame, and nothing here resets `_video` afterwards;
    /// HasAudio is true even before any audio arrives.
    /// </summary>
    public bool HasVideo { get { lock (_gate) return _video != null; } }
    public bool HasAudio => true;
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }

    internal int? VideoListenPort { get; private set; }

    public async Task OpenAsync(CancellationToken ct = default)
    {
        var uxplay = _provider.ResolveUxPlay();
        var shairport = _provider.ResolveShairport();
        // With neither usable binary, no process starts and the failure is reported through Error
        // instead of an exception.
        if (uxplay == null && (shairport == null || !_provider.ShairportHasStdout()))
        {
            Error = AirPlayBinaryProvider.ReceiveMissingMessage();
            IsOpen = false;
            return;
        }

        try
        {
            if (uxplay != null)
            {
                await OpenUxPlayAsync(uxplay, ct).ConfigureAwait(false);
                // OpenUxPlayAsync reports success only through IsOpen. A second teardown after its
                // own is harmless because each teardown step checks for null.
                if (IsOpen) return;

                _logger.LogWarning("UxPlay failed ({Error}); falling back to shairport-sync if bundled",
                    Error);
                await TeardownAsync().ConfigureAwait(false);
            }

            // The fallback needs stdout support because its audio is read from the process's
            // standard output.
            if (shairport != null && _provider.ShairportHasStdout())
                await OpenShairportAsync(shairport, ct).ConfigureAwait(false);
            else if (!IsOpen)
            {
                // `??=` keeps UxPlay's failure text when there is one.
                Error ??= AirPlayBinaryProvider.ReceiveMissingMessage();
                IsOpen = false;
            }
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            IsOpen = false;
            _logger.LogWarning(ex, "AirPlay receive '{Id}' degraded", Id);
            await TeardownAsync().ConfigureAwait(false);
        }
    }

    private async Task OpenUxPlayAsync(string uxplay, CancellationToken ct)
    {
        // Port 0 on loopback lets the OS choose a free port, which is then read back and passed to
        // UxPlay.
        _audioUdp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var audioPort = ((IPEndPoint)_audioUdp.Client.LocalEndPoint!).Port;

        int? videoPort = null;
        if (!string.IsNullOrWhiteSpace(_ffmpegPath))
        {
            // Video takes two hops: UxPlay sends to the pump's ListenPort, and the pump forwards
            // to `_ffmpegVideoPort`, the port written into the SDP that FFmpeg opens.
            _ffmpegVideoPort = AirPlayPcm.FreeUdpPort();
            // The Id and a fresh GUID keep the file names of concurrent sources and repeated opens
            // apart.
            _sdpPath = Path.Combine(Path.GetTempPath(), $"bp-airplay-{Id}-{Guid.NewGuid():N}.sdp");
            await File.WriteAllTextAsync(_sdpPath, AirPlayPcm.H264Sdp(_ffmpegVideoPort), ct).ConfigureAwait(false);
            _videoPump = new AirPlayUdpPump(_ffmpegVideoPort);
            VideoListenPort = _videoPump.ListenPort;
            videoPort = _videoPump.ListenPort;
        }

        // Example: Port 7000 is passed through; 1024, 65533 or an unset port all give null, so no
        // port is passed.
        var port = _def.Port is > 1024 and < 65533 ? _def.Port : (int?)null;
        var args = AirPlayUxPlayArgs.Build(ReceiverName, audioPort, videoPort, port);
        _logger.LogInformation("AirPlay receive '{Id}' spawning UxPlay as '{Name}' videoDump={Video} ffmpeg={Ffmpeg}",
            Id, ReceiverName, videoPort, _ffmpegPath != null);
        _sidecar = AirPlaySidecar.Start(uxplay, args, redirectInput: false, redirectOutput: false, logger: _logger);

        // The 700 ms wait only catches a process that dies at startup; a later exit is not
        // detected here.
        await Task.Delay(700, ct).ConfigureAwait(false);
        if (_sidecar.HasExited)
        {
            Error = string.IsNullOrWhiteSpace(_sidecar.StderrSummary())
                ? "UxPlay exited immediately (GStreamer plugins missing?)"
                : _sidecar.StderrSummary();
            IsOpen = false;
            await TeardownAsync().ConfigureAwait(false);
            return;
        }

        _cts = new CancellationTokenSource();
        _audioLoop = Task.Run(() => UdpAudioLoop(_cts.Token), _cts.Token);
        if (_videoPump != null && !string.IsNullOrWhiteSpace(_ffmpegPath) && _sdpPath != null)
        {
            // The local copy keeps the lambda on this pump even after TeardownAsync clears the
            // field.
            var pump = _videoPump;
            // A fresh signal per open, so a signal completed in an earlier open cannot start
            // FFmpeg before this client sends.
            _videoRtpReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Start relaying only once the client actually sends RTP; forwarding before FFmpeg's
            // socket is listening would drop/backlog the first keyframes.
            _videoPumpLoop = Task.Run(() => pump.RunAsync(OnVideoRtpArrived, _cts.Token), _cts.Token);
            _videoIngestLoop = Task.Run(() => VideoIngestLoop(_cts.Token), _cts.Token);
            _logger.LogInformation("AirPlay receive '{Id}' advertised as '{Name}' (UxPlay); waiting for client video RTP on 127.0.0.1:{Port}",
                Id, ReceiverName, VideoListenPort);
        }
        else
        {
            _logger.LogInformation("AirPlay receive '{Id}' advertised as '{Name}' (UxPlay, audio only — FFmpeg missing)",
                Id, ReceiverName);
        }

        IsOpen = true;
        Error = null;
    }

    /// <summary>
    /// TrySetResult succeeds only for the first arrival after an open, so this logs once per open
    /// however many packets arrive.
    /// </summary>
    private void OnVideoRtpArrived()
    {
        if (_videoRtpReady.TrySetResult())
        {
            _logger.LogInformation("AirPlay receive '{Id}' video RTP up on 127.0.0.1:{Port} (client streaming); starting FFmpeg ingest",
                Id, VideoListenPort);
        }
    }

    private async Task VideoIngestLoop(CancellationToken ct)
    {
        try
        {
            // Never start FFmpeg until a client is actually sending.
            await _videoRtpReady.Task.WaitAsync(ct).ConfigureAwait(false);

            // Each pass runs one FFmpeg process; when it exits, the loop waits for new RTP and
            // starts another, until cancellation or the receiver process exits.
            while (!ct.IsCancellationRequested && _sidecar is { HasExited: false })
            {
                if (string.IsNullOrWhiteSpace(_ffmpegPath) || _sdpPath == null) return;

                FfmpegRawIngest? ingest = null;
                try
                {
                    // Size floors: a Width of 0 becomes 160 and a Height of 0 becomes 90; 1920
                    // stays 1920.
                    ingest = new FfmpegRawIngest(
                        _ffmpegPath,
                        _sdpPath,
                        _logger,
                        Math.Max(160, _def.Width),
                        Math.Max(90, _def.Height),
                        AirPlayPcm.FfmpegRtpExtraArgs,
                        _def.ScaleVideo,
                        true,
                        false,
                        true);
                    ingest.VideoReceived += OnVideo;
                    await ingest.StartAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    if (ingest is not null) await StopIngestAsync(ingest).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex)
                {
                    // The ingest that failed to start is released before the next attempt makes another.
                    if (ingest is not null) await StopIngestAsync(ingest).ConfigureAwait(false);
                    _logger.LogWarning(ex, "AirPlay receive '{Id}' FFmpeg ingest failed to start; retrying", Id);
                    // A failed start is retried every 400 ms; cancellation during the delay leaves
                    // through the outer catch.
                    await Task.Delay(400, ct).ConfigureAwait(false);
                    continue;
                }

                // Stored under the lock so StopIngestAsync and TeardownAsync can find the current
                // instance.
                lock (_gate) _videoIngest = ingest;
                try
                {
                    // New FFmpeg process uses the same fixed SDP port. Start relaying only after it is
                    // listening.
                    await Task.Delay(250, ct).ConfigureAwait(false);
                    _videoPump?.StartForwarding();
                    _logger.LogInformation(
                        "AirPlay receive '{Id}' FFmpeg ingest listening for H.264 RTP on 127.0.0.1:{Port}",
                        Id, _ffmpegVideoPort);
                    await ingest.WaitForExitAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    await StopIngestAsync(ingest).ConfigureAwait(false);
                    return;
                }
                finally
                {
                    // Forwarding pauses on every way out, cancellation included, so packets are
                    // not relayed while no FFmpeg is started.
                    _videoPump?.PauseForwarding();
                }

                // The error summary is read before disposal releases the ingest.
                var summary = ingest.LastErrorSummary();
                await StopIngestAsync(ingest).ConfigureAwait(false);
                if (ct.IsCancellationRequested) return;

                _logger.LogInformation("AirPlay receive '{Id}' FFmpeg ingest ended ({Summary}); waiting for video RTP again",
                    Id, string.IsNullOrWhiteSpace(summary) ? "exit" : summary);

                // Waits until PacketsReceived changes, polling every 50 ms; with seen = 1200 the
                // loop ends once the count reaches 1201.
                var seen = _videoPump?.PacketsReceived ?? 0;
                while (!ct.IsCancellationRequested && (_videoPump?.PacketsReceived ?? 0) == seen)
                    await Task.Delay(50, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Unsubscribes before disposing, so no frames arrive during shutdown, and ignores disposal
    /// errors. The field is cleared only if it still holds this instance, which leaves a newer
    /// ingest in place.
    /// </summary>
    private async Task StopIngestAsync(FfmpegRawIngest ingest)
    {
        ingest.VideoReceived -= OnVideo;
        try { await ingest.DisposeAsync().ConfigureAwait(false); } catch { /* ignore */ }
        lock (_gate)
        {
            if (ReferenceEquals(_videoIngest, ingest)) _videoIngest = null;
        }
    }

    private async Task OpenShairportAsync(string shairport, CancellationToken ct)
    {
        // `-o stdout` plus redirectOutput make PCM readable from StandardOutput, which
        // StdoutAudioLoop consumes.
        _sidecar = AirPlaySidecar.Start(shairport, new[] { "-a", ReceiverName, "-o", "stdout" },
            redirectInput: false, redirectOutput: true, logger: _logger);

        // As with UxPlay, this 500 ms check only catches an immediate exit.
        await Task.Delay(500, ct).ConfigureAwait(false);
        if (_sidecar.HasExited)
        {
            Error = string.IsNullOrWhiteSpace(_sidecar.StderrSummary())
                ? "shairport-sync exited (rebuild with --with-stdout)"
                : _sidecar.StderrSummary();
            IsOpen = false;
            await TeardownAsync().ConfigureAwait(false);
            return;
        }

        _cts = new CancellationTokenSource();
        _audioLoop = Task.Run(() => StdoutAudioLoop(_cts.Token), _cts.Token);

        IsOpen = true;
        Error = null;
        _logger.LogInformation("AirPlay receive '{Id}' advertised as '{Name}' (shairport-sync audio)",
            Id, ReceiverName);
    }

    private async Task UdpAudioLoop(CancellationToken ct)
    {
        // Reused for every packet; the decoder's return value is how many leading values hold
        // samples.
        var decode = new float[4096];
        while (!ct.IsCancellationRequested && _audioUdp != null)
        {
            UdpReceiveResult recv;
            try { recv = await _audioUdp.ReceiveAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (SocketException) { continue; }

            var pkt = recv.Buffer;
            // Datagrams whose RTP header fails to parse are dropped; the rest of each packet is
            // big-endian 16-bit PCM.
            if (!RtpPacket.TryParseHeader(pkt, out _, out _, out _, out _, out var payloadOffset))
                continue;

            var payload = pkt.AsSpan(payloadOffset);
            var frames = AirPlayPcm.DecodeS16BeAsFloats(payload, decode);
            if (frames > 0)
                PublishResampled(decode.AsSpan(0, frames));
        }
    }

    private async Task StdoutAudioLoop(CancellationToken ct)
    {
        var stream = _sidecar?.StandardOutput;
        if (stream == null) return;

        // Buffer holds 100 ms of 16-bit samples at the receiver rate and channel count.
        const int frameBytes = AirPlayPcm.AirPlayRate * AirPlayPcm.Channels * 2 / 10; // 100 ms
        var buffer = new byte[frameBytes];
        // One float per 16-bit input sample.
        var decode = new float[frameBytes / 2];
        // Bytes of an incomplete stereo frame (4 bytes) left at the end of a read; they are moved
        // to the front and completed by the next read, so samples stay aligned.
        var carry = 0;

        try
        {
            while (!ct.IsCancellationRequested)
            {
                // New data lands after the carried bytes, so each read is at most the buffer size
                // minus `carry`.
                var read = await stream.ReadAsync(buffer.AsMemory(carry), ct).ConfigureAwait(false);
                // End of stream ends the loop; nothing here restarts it.
                if (read <= 0) break;
                var total = carry + read;
                // Example: carry 0 and read 4099 give total 4099, whole 4096 and carry 3; those 3
                // bytes move to the front and the next read starts at index 3.
                var whole = total - total % 4;
                var frames = AirPlayPcm.DecodeS16LeAsFloats(buffer.AsSpan(0, whole), decode);
                carry = total - whole;
                buffer.AsSpan(whole, carry).CopyTo(buffer);
                if (frames > 0)
                    PublishResampled(decode.AsSpan(0, frames));
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Converts to stereo, then resamples to the graph rate. A result with fewer than 2 values,
    /// less than one stereo frame, is not published.
    /// </summary>
    private void PublishResampled(ReadOnlySpan<float> interleaved441)
    {
        var stereo = AirPlayPcm.ToStereo(interleaved441, 2);
        var resampled = _toGraph.Resample(stereo);
        if (resampled.Length < 2) return;

        var frame = new AudioFrame
        {
            Interleaved = resampled,
            Channels = AirPlayPcm.Channels,
            SampleRate = AirPlayPcm.GraphRate,
            TimestampUtc = DateTime.UtcNow,
        };
        lock (_gate) _audio = frame;
    }

    /// <summary>
    /// Runs for each frame the ingest raises; it only replaces the latest frame and logs the first
    /// one.
    /// </summary>
    private void OnVideo(IngestVideoFrame f)
    {
        var frame = new VideoFrame
        {
            Bgra = f.Bgra,
            Width = f.Width,
            Height = f.Height,
            TimestampUtc = DateTime.UtcNow,
        };
        lock (_gate) _video = frame;
        // The flag is never reset, so only the first frame after construction is logged, not the
        // first frame after each reopen.
        if (!_loggedFirstFrame)
        {
            _loggedFirstFrame = true;
            _logger.LogInformation("AirPlay receive '{Id}' first video frame {W}x{H}", Id, f.Width, f.Height);
        }
    }

    /// <summary>
    /// Returns the latest stored frame, so repeated calls can return the same instance until a
    /// newer one replaces it.
    /// </summary>
    public bool TryGetVideo(out VideoFrame? frame)
    {
        lock (_gate) frame = _video;
        return frame != null;
    }

    public bool TryGetAudio(out AudioFrame? frame)
    {
        lock (_gate) frame = _audio;
        return frame != null;
    }

    private async Task TeardownAsync()
    {
        // Cancel comes first so every loop can leave its awaits. The waits below are bounded at 5
        // s and 2 s, and timeouts or loop faults are ignored so teardown always continues.
        try { _cts?.Cancel(); } catch { /* ignore */ }

        // Loops are awaited before the pump, socket and ingest they use are disposed.
        if (_videoIngestLoop != null)
        {
            try { await _videoIngestLoop.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
            catch { /* ignore */ }
            _videoIngestLoop = null;
        }

        if (_videoPumpLoop != null)
        {
            try { await _videoPumpLoop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { /* ignore */ }
            _videoPumpLoop = null;
        }

        if (_audioLoop != null)
        {
            try { await _audioLoop.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false); }
            catch { /* ignore */ }
            _audioLoop = null;
        }

        _cts?.Dispose();
        _cts = null;

        // Disposing the socket also ends a pending ReceiveAsync in UdpAudioLoop.
        _audioUdp?.Dispose();
        _audioUdp = null;

        // Any ingest still recorded, for example one that was running when cancellation came, is
        // detached and disposed here.
        if (_videoIngest != null)
        {
            _videoIngest.VideoReceived -= OnVideo;
            await _videoIngest.DisposeAsync().ConfigureAwait(false);
            _videoIngest = null;
        }

        if (_videoPump != null)
        {
            await _videoPump.DisposeAsync().ConfigureAwait(false);
            _videoPump = null;
        }

        // Cleared so a closed source no longer reports a video port.
        VideoListenPort = null;

        if (_sidecar != null)
        {
            await _sidecar.DisposeAsync().ConfigureAwait(false);
            _sidecar = null;
        }

        if (_sdpPath != null)
        {
            // A failed delete is ignored; the path is cleared anyway.
            try { File.Delete(_sdpPath); } catch { /* ignore */ }
            _sdpPath = null;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Error is left as it was; only IsOpen changes before the resources are released.
        IsOpen = false;
        await TeardownAsync().ConfigureAwait(false);
    }
}
