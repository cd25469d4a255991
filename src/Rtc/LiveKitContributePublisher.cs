/*
 * Publishes local video and audio into a LiveKit room as a contributor. Callers push fill, mask
 * and audio frames into small bounded channels that drop the oldest entry when full. ConnectAsync
 * tries each URL until one joins, publishes a placeholder hold frame, then starts background pumps
 * that drain the channels into LiveKit sources. The video tracks are created once, at the size of
 * the first frame that reaches them, and later frames of another size are skipped. The hold pump
 * repeats the placeholder until the fill pump captures a real frame. Room events and the drop
 * latch decide IsConnected, and DisposeAsync stops the pumps before it unpublishes, disposes the
 * sources and disconnects.
 */
using TelreLia.Core.Intercom;
using LiveKit.Proto;
using LiveKit.Rtc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System.Threading.Channels;
using TelreLia.MediaNode.Sinks;

namespace TelreLia.MediaNode.Rtc;

// Inside the namespace, so that LiveKit's class wins over the namespace TelreLia.VideoSource.
using VideoSource = LiveKit.Rtc.VideoSource;

public sealed class LiveKitContributePublisher : IWebRtcFramePublisher, IAsyncDisposable
{
    private readonly ILogger _logger;
    /// <summary>
    /// Holds at most 4 fill frames. When it is full, a write evicts the oldest frame, so submitters
    /// never block and the newest frames win. SingleReader holds because only PumpFillAsync reads
    /// it.
    /// </summary>
    private readonly Channel<VideoFrame> _fill = Channel.CreateBounded<VideoFrame>(new BoundedChannelOptions(4)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true
    });
    private readonly Channel<VideoFrame> _mask = Channel.CreateBounded<VideoFrame>(new BoundedChannelOptions(4)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true
    });
    /// <summary>
    /// Audio gets a deeper buffer of 32 chunks, so short stalls in the audio pump lose less sound
    /// than video would.
    /// </summary>
    private readonly Channel<AudioFrame> _audio = Channel.CreateBounded<AudioFrame>(new BoundedChannelOptions(32)
    {
        FullMode = BoundedChannelFullMode.DropOldest,
        SingleReader = true
    });
    /// <summary>
    /// Both room event handlers consult this before clearing _sessionLive, and each successful join
    /// or reconnect calls MarkConnected on it.
    /// </summary>
    private readonly LiveKitConnectDropLatch _drop = new();

    private Room? _room;
    private VideoSource? _fillSource;
    private VideoSource? _maskSource;
    private AudioSource? _audioSource;
    private LocalVideoTrack? _fillTrack;
    private LocalVideoTrack? _maskTrack;
    private LocalAudioTrack? _audioTrack;
    /// <summary>
    /// Size the fill source was created at. Every later fill frame must scale to exactly this size
    /// or it is skipped.
    /// </summary>
    private int _fillWidth;
    private int _fillHeight;
    private int _maskWidth;
    private int _maskHeight;
    private bool _keyed;
    private DateTime _lastFillUtc;
    private CancellationTokenSource? _pumpCts;
    /// <summary>
    /// Starts completed, so DisposeAsync before any connect has nothing to wait for.
    /// </summary>
    private Task _pumps = Task.CompletedTask;
    private int _audioChannels;
    private bool _sessionLive;
    /// <summary>
    /// Stays 0 until the fill pump captures its first real frame, which ends the hold loop. The
    /// hold and fill pumps run on different threads, so the flag is read with Volatile and written
    /// with Interlocked.
    /// </summary>
    private int _programFill;

    /// <summary>
    /// Read on every hold frame and every fill frame. Changing it after the tracks exist moves the
    /// scaling target, but the track sizes stay fixed.
    /// </summary>
    private WebRtcVideoPublish _video = WebRtcVideoPublish.Default;

    public LiveKitContributePublisher(ILogger? logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    public bool IsConnected => _sessionLive;

    /// <summary>
    /// Null falls back to the default spec.
    /// </summary>
    public void ConfigureVideo(WebRtcVideoPublish spec) => _video = spec ?? WebRtcVideoPublish.Default;

    /// <summary>
    /// With DropOldest, TryWrite accepts the frame while the writer is open. After DisposeAsync
    /// completes the writer, the frame is discarded.
    /// </summary>
    public void SubmitFill(VideoFrame frame) => _fill.Writer.TryWrite(frame);

    public void SubmitMask(VideoFrame frame) => _mask.Writer.TryWrite(frame);

    public void SubmitAudio(AudioFrame frame) => _audio.Writer.TryWrite(frame);

    public async Task ConnectAsync(
        IReadOnlyList<string> rtcUrls,
        string token,
        bool keyed,
        CancellationToken ct = default)
    {
        if (rtcUrls.Count == 0)
        {
            throw new InvalidOperationException("No LiveKit rtcUrl to connect");
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("rtcToken is required");
        }

        // _keyed must be set before the loop because PublishHoldFrameAsync reads it. Resetting
        // _programFill makes the hold pump run again for this session.
        _keyed = keyed;
        _programFill = 0;
        Exception? last = null;

        // The first URL that joins the room in time is used (region failover).
        foreach (string url in rtcUrls)
        {
            ct.ThrowIfCancellationRequested();
            var room = new Room();
            try
            {
                // Each URL gets 8 seconds. A timeout, a cancellation or a join error lands in the
                // catch, which moves on to the next URL. A cancellation then stops the loop at the
                // next ThrowIfCancellationRequested. AutoSubscribe is off, so this publisher
                // receives no remote tracks.
                await room
                    .ConnectAsync(url, token, new RoomOptions { AutoSubscribe = false, Dynacast = true })
                    .WaitAsync(TimeSpan.FromSeconds(8), ct)
                    .ConfigureAwait(false);
                // A placeholder frame goes out right after joining so viewers see a picture before
                // real frames arrive; it also creates and publishes the video tracks at the output
                // dimensions. It publishes through the joined room, which is not yet _room.
                await PublishHoldFrameAsync(room, ct).ConfigureAwait(false);
                // _room is set only after a successful join and hold-frame publish, so it stays
                // null if every URL fails; the null check after the loop relies on this.
                _room = room;
                _drop.MarkConnected();
                _sessionLive = true;
                // Only the room that won gets these handlers, so events from rooms that failed are
                // never seen.
                room.Disconnected += OnRoomDisconnected;
                room.ConnectionStateChanged += OnConnectionStateChanged;
                // Cleared so that an error from an earlier URL is not rethrown once a later one
                // succeeds.
                last = null;
                _logger.LogInformation("Contribute publisher joined {Url} keyed={Keyed}", url, keyed);
                break;
            }
            catch (Exception ex)
            {
                last = ex;
                _logger.LogDebug(ex, "Contribute connect failed at {Url}", url);
                // Tracks made for a room that failed are dropped, so the next URL publishes its own.
                _fillSource?.Dispose();
                _maskSource?.Dispose();
                _fillSource = _maskSource = null;
                _fillTrack = _maskTrack = null;
                try
                {
                    await room.DisconnectAsync();
                }
                catch
                {
                    // ignore cleanup during region failover
                }
            }
        }

        if (_room == null)
        {
            // Rethrows the failure from the last URL tried, for example a TimeoutException after
            // the 8-second wait.
            throw last ?? new InvalidOperationException("LiveKit connect failed");
        }

        // The pumps get their own token source, independent of ct. The caller's token therefore
        // only bounds the join, and the pumps run until DisposeAsync.
        _pumpCts = new CancellationTokenSource();
        CancellationToken pumpToken = _pumpCts.Token;
        Task hold = Task.Run(() => PumpHoldAsync(pumpToken), pumpToken);
        Task fill = Task.Run(() => PumpFillAsync(pumpToken), pumpToken);
        // Without keying there is no mask pump, so submitted masks just fill the channel and keep
        // evicting each other.
        Task mask = keyed ? Task.Run(() => PumpMaskAsync(pumpToken), pumpToken) : Task.CompletedTask;
        Task audio = Task.Run(() => PumpAudioAsync(pumpToken), pumpToken);
        _pumps = Task.WhenAll(hold, fill, mask, audio);
    }

    /// <summary>
    /// Counts as a drop only if the latch agrees. _sessionLive is cleared only when the room no
    /// longer reports itself connected.
    /// </summary>
    private void OnRoomDisconnected(object? sender, DisconnectReason reason)
    {
        if (!_drop.IsDrop(true))
        {
            return;
        }

        if (_room?.IsConnected != true)
        {
            _sessionLive = false;
        }
    }

    private void OnConnectionStateChanged(object? sender, ConnectionState state)
    {
        // A reconnect is recorded in the latch and makes the session live again.
        if (state == ConnectionState.ConnConnected)
        {
            _drop.MarkConnected();
            _sessionLive = true;
            return;
        }

        // Every state other than connected goes to the latch, which is told whether this is a full
        // disconnect.
        if (!_drop.IsDrop(state == ConnectionState.ConnDisconnected))
        {
            return;
        }

        if (_room?.IsConnected != true)
        {
            _sessionLive = false;
        }
    }

    /// <summary>
    /// room is the just-joined room during ConnectAsync, and _room when called from the hold pump.
    /// The Ensure calls publish tracks only on the first call, so later hold frames only capture
    /// into the existing sources. The null checks cover a cancellation that happens before the
    /// sources exist.
    /// </summary>
    private async Task PublishHoldFrameAsync(Room? room, CancellationToken ct)
    {
        // The hold frame is bgra8 at output dims; keyed mode splits it into
        // separate fill/mask tracks.
        int w = _video.Width;
        int h = _video.Height;
        byte[] frame = WebRtcVideoPublish.HoldBgra(w, h, _keyed);
        DateTime ts = DateTime.UtcNow;
        if (_keyed)
        {
            WebRtcAlpha.SplitFillAndMask(frame, w, h, out byte[] fill, out byte[] mask);
            await EnsureFillAsync(w, h, ct, room).ConfigureAwait(false);
            await EnsureMaskAsync(w, h, ct, room).ConfigureAwait(false);
            if (_fillSource != null)
            {
                Capture(fill, w, h, ts, _fillSource);
            }

            if (_maskSource != null)
            {
                Capture(mask, w, h, ts, _maskSource);
            }
        }
        else
        {
            await EnsureFillAsync(w, h, ct, room).ConfigureAwait(false);
            if (_fillSource != null)
            {
                Capture(frame, w, h, ts, _fillSource);
            }
        }

        // Let the next fill frame through the rate cap.
        _lastFillUtc = default;
    }

    /// <summary>
    /// Sends about ten hold frames a second, at 100 ms apart, until the first real fill frame
    /// arrives or the pumps are cancelled. An exception ends the loop for good and is logged only
    /// at debug level.
    /// </summary>
    private async Task PumpHoldAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested && Volatile.Read(ref _programFill) == 0)
            {
                await PublishHoldFrameAsync(_room, ct).ConfigureAwait(false);
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Hold pump ended");
        }
    }

    private async Task PumpFillAsync(CancellationToken ct)
    {
        try
        {
            await foreach (VideoFrame frame in _fill.Reader.ReadAllAsync(ct))
            {
                // ShouldPublish gets the last publish time by reference and may update it, which
                // spaces accepted frames to the configured fps.
                if (!WebRtcVideoPublish.ShouldPublish(frame.TimestampUtc, ref _lastFillUtc, _video.Fps))
                {
                    continue; // rate cap at the configured fps
                }

                (int w, int h) = WebRtcVideoPublish.Fit(frame.Width, frame.Height, _video.Width, _video.Height);
                byte[] bgra = WebRtcVideoPublish.ScaleBgra(frame.Bgra, frame.Width, frame.Height, w, h);
                if (_keyed)
                {
                    WebRtcAlpha.SplitFillAndMask(bgra, w, h, out byte[] colour, out byte[] mask);
                    await EnsureFillAsync(w, h, ct).ConfigureAwait(false);
                    await EnsureMaskAsync(w, h, ct).ConfigureAwait(false);
                    // The fill track was sized by the hold frame, for example 1280x720. A frame
                    // that fits to another size, say 960x720, is skipped here, _programFill stays
                    // 0 and the hold frames keep going.
                    if (w == _fillWidth && h == _fillHeight)
                    {
                        Capture(colour, w, h, frame.TimestampUtc, _fillSource!);
                        // In keyed mode the mask track receives both this alpha split from each
                        // fill frame and the frames from PumpMaskAsync.
                        Capture(mask, w, h, frame.TimestampUtc, _maskSource!);
                        // Setting the flag ends PumpHoldAsync at its next loop check.
                        Interlocked.Exchange(ref _programFill, 1);
                    }
                }
                else
                {
                    await EnsureFillAsync(w, h, ct).ConfigureAwait(false);
                    if (w == _fillWidth && h == _fillHeight)
                    {
                        Capture(bgra, w, h, frame.TimestampUtc, _fillSource!);
                        Interlocked.Exchange(ref _programFill, 1);
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Fill pump ended");
        }
    }

    private async Task PumpMaskAsync(CancellationToken ct)
    {
        try
        {
            // Keyed mode only. Masks whose dims differ from the mask track drop.
            await foreach (VideoFrame frame in _mask.Reader.ReadAllAsync(ct))
            {
                (int w, int h) = WebRtcVideoPublish.Fit(frame.Width, frame.Height, _video.Width, _video.Height);
                byte[] bgra = WebRtcVideoPublish.ScaleBgra(frame.Bgra, frame.Width, frame.Height, w, h);
                await EnsureMaskAsync(w, h, ct).ConfigureAwait(false);
                if (w != _maskWidth || h != _maskHeight)
                {
                    continue;
                }

                Capture(bgra, w, h, frame.TimestampUtc, _maskSource!);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Mask pump ended");
        }
    }

    private async Task PumpAudioAsync(CancellationToken ct)
    {
        try
        {
            // The audio source is created at the first chunk's rate and channels;
            // until then there is no audio track.
            await foreach (AudioFrame frame in _audio.Reader.ReadAllAsync(ct))
            {
                if (_audioSource == null)
                {
                    // The count is held to mono or stereo: a 6-channel first chunk gives a stereo
                    // source, and a zero-channel one gives mono.
                    int channels = Math.Clamp(frame.Channels, 1, 2);
                    _audioChannels = channels;
                    // The source is fixed to the first chunk's rate and channels; later chunks with a
                    // different rate are still sent at their own rate.
                    _audioSource = new AudioSource(frame.SampleRate, channels, 1000);
                    _audioTrack = LocalAudioTrack.Create("audio", _audioSource);
                    // Without a local participant the track is created but never published, yet
                    // chunks are still captured into the source.
                    if (_room?.LocalParticipant != null)
                    {
                        await _room.LocalParticipant
                            .PublishTrackAsync(_audioTrack, null, CancellationToken.None)
                            .ConfigureAwait(false);
                    }

                    _logger.LogInformation("Audio track published {Rate}Hz {Ch}ch", frame.SampleRate, channels);
                }

                // Every chunk is sent in the source's channel count: a chunk with more channels
                // keeps its first ones, a mono chunk feeds each channel.
                short[] pcm = ToPcm16(LocalAudioSink.MapChannels(frame.Interleaved, frame.Channels, _audioChannels));
                // The per-channel frame count comes from the incoming chunk, and the rate is the
                // chunk's own, as the earlier comment says.
                int samplesPerChannel = frame.FramesPerChannel;
                var audioFrame = new LiveKit.Rtc.AudioFrame(
                    pcm,
                    frame.SampleRate,
                    _audioChannels,
                    samplesPerChannel);
                await _audioSource.CaptureFrameAsync(audioFrame, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Audio pump ended");
        }
    }

    /// <summary>
    /// Idempotent: once a fill source exists, the call returns at once whatever size is asked for.
    /// The first caller's size becomes the track size.
    /// </summary>
    private async Task EnsureFillAsync(int width, int height, CancellationToken ct, Room? room = null)
    {
        room ??= _room;
        if (_fillSource != null)
        {
            return;
        }

        // Checked before anything is built, so a cancelled call leaves no source behind. If
        // publishing throws, the source and size remain set, which is why ConnectAsync clears them
        // in its catch.
        ct.ThrowIfCancellationRequested();
        _fillWidth = width;
        _fillHeight = height;
        _fillSource = new VideoSource(width, height);
        _fillTrack = _fillSource.CreateTrack("video");
        if (room?.LocalParticipant != null)
        {
            await room.LocalParticipant
                .PublishTrackAsync(_fillTrack, VideoPublishOptions(width, height), ct)
                .ConfigureAwait(false);
        }

        _logger.LogInformation(
            "Fill track '{Name}' {W}x{H}@{Fps} simulcast=on",
            "video",
            width,
            height,
            _video.Fps);
    }

    private async Task EnsureMaskAsync(int width, int height, CancellationToken ct, Room? room = null)
    {
        room ??= _room;
        if (_maskSource != null)
        {
            return;
        }

        ct.ThrowIfCancellationRequested();
        _maskWidth = width;
        _maskHeight = height;
        _maskSource = new VideoSource(width, height);
        _maskTrack = _maskSource.CreateTrack("mask");
        if (room?.LocalParticipant != null)
        {
            await room.LocalParticipant
                .PublishTrackAsync(_maskTrack, MaskPublishOptions(width, height), ct)
                .ConfigureAwait(false);
        }

        _logger.LogInformation(
            "Mask track '{Name}' {W}x{H}@{Fps} simulcast=on",
            "mask",
            width,
            height,
            _video.Fps);
    }

    /// <summary>
    /// The maximum bitrate comes from BitrateBps at the track size and fps, and the frame rate is
    /// capped at the configured fps.
    /// </summary>
    private TrackPublishOptions VideoPublishOptions(int width, int height)
    {
        return new TrackPublishOptions
        {
            Simulcast = true,
            VideoEncoding = new VideoEncodingOptions
            {
                MaxBitrate = (uint)WebRtcVideoPublish.BitrateBps(width, height, _video.Fps),
                MaxFramerate = (uint)_video.Fps
            }
        };
    }

    private TrackPublishOptions MaskPublishOptions(int width, int height)
    {
        // Mask gets 70% of the fill bitrate, at least 400 kbps.
        long b = WebRtcVideoPublish.BitrateBps(width, height, _video.Fps);
        return new TrackPublishOptions
        {
            Simulcast = true,
            VideoEncoding = new VideoEncodingOptions
            {
                MaxBitrate = (uint)Math.Max(400_000, b * 7 / 10),
                MaxFramerate = (uint)_video.Fps
            }
        };
    }

    private static void Capture(byte[] bgra, int width, int height, DateTime timestampUtc, VideoSource source)
    {
        // The timestamp is sent as microseconds since the Unix epoch, so one second after the
        // epoch becomes 1,000,000. ToUniversalTime treats Unspecified-kind times as local.
        long offsetUs = (long)(timestampUtc.ToUniversalTime() - DateTime.UnixEpoch).TotalMicroseconds;
        var frame = new LiveKit.Rtc.VideoFrame(width, height, VideoBufferType.Bgra, bgra);
        source.CaptureFrame(frame, offsetUs, VideoRotation._0);
    }

    /// <summary>
    /// Clamps each sample to [-1, 1] and scales it by 32767, truncating toward zero. For example,
    /// 0.5 becomes 16383 and -1 becomes -32767, so -32768 is never produced.
    /// </summary>
    private static short[] ToPcm16(float[] interleaved)
    {
        var pcm = new short[interleaved.Length];
        for (int i = 0; i < interleaved.Length; i++)
        {
            float v = interleaved[i];
            if (v > 1f)
            {
                v = 1f;
            }
            else if (v < -1f)
            {
                v = -1f;
            }

            pcm[i] = (short)(v * short.MaxValue);
        }

        return pcm;
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Cancelling first, and waiting for the pumps below, stops them from capturing into
            // sources that are disposed after that.
            _pumpCts?.Cancel();
        }
        catch
        {
            // ignore during teardown
        }

        // Completing the writers also ends each ReadAllAsync loop, and any later Submit calls are
        // dropped.
        _fill.Writer.TryComplete();
        _mask.Writer.TryComplete();
        _audio.Writer.TryComplete();
        try
        {
            // Bounded, as a pump may sit in a publish call that does not take the token.
            await _pumps.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
        }
        catch
        {
            // ignore during teardown
        }

        try
        {
            // Only tracks with a server Sid, meaning tracks that were actually published, are
            // unpublished.
            if (_room?.LocalParticipant != null)
            {
                if (!string.IsNullOrEmpty(_fillTrack?.Sid))
                {
                    await _room.LocalParticipant.UnpublishTrackAsync(_fillTrack.Sid);
                }

                if (!string.IsNullOrEmpty(_maskTrack?.Sid))
                {
                    await _room.LocalParticipant.UnpublishTrackAsync(_maskTrack.Sid);
                }

                if (!string.IsNullOrEmpty(_audioTrack?.Sid))
                {
                    await _room.LocalParticipant.UnpublishTrackAsync(_audioTrack.Sid);
                }
            }
        }
        catch
        {
            // ignore during teardown
        }

        // The sources are disposed only after the pumps have stopped or the 2-second wait has run
        // out.
        try
        {
            _fillSource?.Dispose();
        }
        catch
        {
            // ignore during teardown
        }

        try
        {
            _maskSource?.Dispose();
        }
        catch
        {
            // ignore during teardown
        }

        try
        {
            _audioSource?.Dispose();
        }
        catch
        {
            // ignore during teardown
        }

        try
        {
            if (_room != null)
            {
                await _room.DisconnectAsync();
            }
        }
        catch
        {
            // ignore during teardown
        }

        // The token source is disposed last, after the pumps are done with its token, and clearing
        // _room means a later call finds no room to tear down.
        _sessionLive = false;
        _pumpCts?.Dispose();
        _room = null;
    }
}
