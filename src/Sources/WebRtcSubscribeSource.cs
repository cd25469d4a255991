/*
 * Feeds a compositor input with the newest video and audio from a LiveKit room that carries a
 * ShowServer source or stage output. OpenAsync starts one background loop, RunAsync, which waits
 * for the ShowServer connection unless the definition carries its own URL and token. It then
 * resolves join details, tries each candidate URL until one connects, and stays in that room until
 * it drops. Each subscribed track gets its own reader task, which replaces the latest frame under
 * _gate. Callers poll TryGetVideo and TryGetAudio. The loop, the readers and ApplyConnectionState
 * all write Error. DisposeAsync cancels everything and waits briefly for the loop.
 */
using TelreLia.Core.Intercom;
using TelreLia.Io.Intercom;
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.ShowServer;
using LiveKit.Proto;
using LiveKit.Rtc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Sources;

/// <summary>
/// Compositor input: subscribes to an existing ShowServer WebRTC source or stage output.
/// The node joins with a preview token and pulls the publisher's tracks.
/// </summary>
public sealed class WebRtcSubscribeSource : IMediaSource, IAsyncDisposable
{
    private readonly IShowServerSession _showServer;
    private readonly SourceDefinition _def;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    /// <summary>
    /// Latest merged video frame, replaced whole by ConsumeVideoAsync and read under _gate; null
    /// until the first real frame arrives.
    /// </summary>
    private VideoFrame? _video;
    private AudioFrame? _audio;
    /// <summary>
    /// The single background join loop, created once by OpenAsync.
    /// </summary>
    private Task? _run;
    /// <summary>
    /// Cancelling this ends RunAsync and, through each room's linked token, every track reader.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards _video and _audio, so HasVideo, HasAudio and the TryGet methods see whole frames.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// One pairing state for colour and mask tracks, kept across rooms for the life of the source.
    /// </summary>
    private readonly WebRtcAlphaCompositor _alpha = new();

    public WebRtcSubscribeSource(
        SourceDefinition def,
        IShowServerSession showServer,
        Microsoft.Extensions.Logging.ILogger? logger = null)
    {
        // Id is required; a blank Label or ShowServerSourceId falls back to Id, so a definition
        // with Id "cam1" and no label shows as "cam1".
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Kind = "webrtc";
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        ShowServerSourceId = string.IsNullOrWhiteSpace(def.ShowServerSourceId) ? def.Id : def.ShowServerSourceId;
        _def = def;
        _showServer = showServer;
        _logger = logger ?? NullLogger.Instance;
    }

    public string Id { get; }
    public string Kind { get; }
    public string Label { get; }
    public string? ShowServerSourceId { get; }
    public bool HasVideo { get { lock (_gate) return _video != null; } }
    public bool HasAudio { get { lock (_gate) return _audio != null; } }
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }

    /// <summary>
    /// Returns at once without waiting for a join: the loop starts only on the first call, and
    /// Error reflects the connection status at the moment of the call.
    /// </summary>
    public Task OpenAsync(CancellationToken ct = default)
    {
        // CancellationToken.None here lets the loop start even if the caller's token is already
        // cancelled; only _cts stops it.
        _run ??= Task.Run(() => RunAsync(_cts.Token), CancellationToken.None);
        IsOpen = true;
        Error = _showServer.Status.Connected ? null :
            _showServer.Status.Reconnecting ? "Reconnecting…"
            : "ShowServer is not connected";
        return Task.CompletedTask;
    }

    /// <summary>
    /// Called from outside with a fresh status; when connected, it clears only disconnect-style
    /// messages, so a join or stream error still shows.
    /// </summary>
    internal void ApplyConnectionState(ShowServerStatusDto ss)
    {
        if (ss.Connected)
        {
            if (ShowServerReconnect.IsDisconnectMessage(Error))
                Error = null;
            return;
        }

        Error = ss.Reconnecting ? "Reconnecting…" : "ShowServer is not connected";
    }

    /// <summary>
    /// Returns the latest frame without consuming it, so repeated calls can yield the same frame
    /// until a reader replaces it.
    /// </summary>
    public bool TryGetVideo(out VideoFrame frame)
    {
        lock (_gate)
        {
            frame = _video!;
            return frame != null;
        }
    }

    public bool TryGetAudio(out AudioFrame frame)
    {
        lock (_gate)
        {
            frame = _audio!;
            return frame != null;
        }
    }

    /// <summary>
    /// Each pass either waits for the server, fails to get join details, or joins a room and blocks
    /// until it drops. attempt grows on every failed pass and resets after a successful join.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A source whose definition carries its own URL and token joins without the server.
                if (!_showServer.Status.Connected && !HasDirectJoin)
                {
                    Error = _showServer.Status.Reconnecting
                        ? "Reconnecting…"
                        : "ShowServer is not connected";
                    await Task.Delay(ShowServerReconnect.Delay(attempt++), ct).ConfigureAwait(false);
                    continue;
                }

                // A null result or a blank URL or token means the server gave nothing usable yet,
                // so the pass backs off and retries.
                var join = await ResolveJoinAsync(ct).ConfigureAwait(false);
                if (join == null || string.IsNullOrWhiteSpace(join.RtcUrl) || string.IsNullOrWhiteSpace(join.RtcToken))
                {
                    Error = _showServer.Status.Reconnecting
                        ? "Reconnecting…"
                        : "WebRTC reconnecting…";
                    await Task.Delay(ShowServerReconnect.Delay(attempt++), ct).ConfigureAwait(false);
                    continue;
                }

                // Candidate URLs are tried in order; the first that connects is used, and the rest
                // are skipped by the break below.
                var urls = _showServer.ResolveRtcUrls(join.RtcUrl, join.DirectRtcUrls);
                Exception? last = null;
                var joined = false;
                foreach (var url in urls)
                {
                    ct.ThrowIfCancellationRequested();
                    var room = new Room();
                    // Completed by the disconnect handlers. Continuations run asynchronously so
                    // the loop does not resume inside a LiveKit event callback.
                    var dropped = new TaskCompletionSource(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    // Decides whether a disconnect or state event counts as a real drop, based on
                    // whether the room was marked connected.
                    var latch = new LiveKitConnectDropLatch();
                    // The track readers of this room end when the loop leaves the room, or on shutdown.
                    using var roomCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    var roomCt = roomCts.Token;
                    EventHandler<TrackSubscribedEventArgs>? onTrack = null;
                    try
                    {
                        onTrack = (_, e) =>
                        {
                            LiveKitHeadlessSubscribe.Demand(e.Publication, video: true, audio: true);
                            if (e.Track is RemoteVideoTrack video)
                            {
                                var trackName = e.Publication?.Name ?? e.Track.Name ?? "";
                                var isMask = WebRtcAlpha.IsMaskTrack(trackName);
                                if (isMask)
                                    _alpha.ExpectMask = true;
                                // Each track is read on its own task with the room's token, so
                                // readers stop when this room is left, not only on shutdown.
                                _ = Task.Run(() => ConsumeVideoAsync(video, e.Publication, isMask, roomCt), roomCt);
                            }
                            else if (e.Track is RemoteAudioTrack audio)
                                _ = Task.Run(() => ConsumeAudioAsync(audio, roomCt), roomCt);
                        };
                        EventHandler<DisconnectReason> onDisconnected = (_, _) =>
                        {
                            // A drop is signalled only if the room also reports not connected, so
                            // an event that races with a live connection is ignored.
                            if (latch.IsDrop(fromDisconnected: true) && !room.IsConnected)
                                dropped.TrySetResult();
                        };
                        EventHandler<ConnectionState> onStateChanged = (_, state) =>
                        {
                            if (state == ConnectionState.ConnConnected)
                                latch.MarkConnected();
                            else if (latch.IsDrop(
                                         fromDisconnected: state == ConnectionState.ConnDisconnected)
                                     && !room.IsConnected)
                            {
                                dropped.TrySetResult();
                            }
                        };
                        // Handlers are attached before ConnectAsync so tracks subscribed during
                        // the connect are not missed.
                        room.TrackSubscribed += onTrack;
                        room.TrackPublished += (_, e) =>
                            LiveKitHeadlessSubscribe.Demand(e.Publication, video: true, audio: true);
                        room.Disconnected += onDisconnected;
                        room.ConnectionStateChanged += onStateChanged;

                        // The connect is bounded to 8 seconds; a timeout throws, is caught by the
                        // general handler below, and the next URL is tried.
                        await room.ConnectAsync(url, join.RtcToken, new RoomOptions
                        {
                            AutoSubscribe = true,
                            AdaptiveStream = false,
                            Dynacast = false
                        }).WaitAsync(TimeSpan.FromSeconds(8), ct).ConfigureAwait(false);
                        // The room may already be connected before a ConnConnected event reaches
                        // the latch, so it is marked here too.
                        if (room.IsConnected)
                            latch.MarkConnected();

                        // Requests tracks that were already published before the handlers could
                        // see them.
                        LiveKitHeadlessSubscribe.DemandAll(room, video: true, audio: true);
                        _logger.LogInformation("WebRTC source '{Id}' subscribed via {Url}", Id, url);
                        Error = null;
                        attempt = 0;
                        joined = true;
                        try
                        {
                            // Blocks here for as long as the room stays up; only a drop or
                            // shutdown moves on.
                            await dropped.Task.WaitAsync(ct).ConfigureAwait(false);
                        }
                        finally
                        {
                            // The state handlers are removed before the deliberate disconnect, so
                            // closing the room does not feed the latch.
                            room.Disconnected -= onDisconnected;
                            room.ConnectionStateChanged -= onStateChanged;
                            try
                            {
                                await room.DisconnectAsync();
                            }
                            catch
                            {
                                // ignore close races
                            }
                            // Stops this room's track readers; the next room starts new ones with
                            // a new linked token.
                            roomCts.Cancel();
                        }
                        if (!ct.IsCancellationRequested)
                            Error = "LiveKit publisher disconnected — reconnecting…";
                        // Leaves the URL loop; the outer loop then resolves join details again,
                        // which may give a fresh token.
                        break;
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested)
                    {
                        try
                        {
                            await room.DisconnectAsync();
                        }
                        catch
                        {
                            // ignore close races on shutdown
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        // The failure is kept so its message can be shown if no later URL
                        // connects.
                        last = ex;
                        try
                        {
                            await room.DisconnectAsync();
                        }
                        catch
                        {
                            // ignore close races
                        }
                        roomCts.Cancel();
                    }
                }

                // Every URL failed; the last exception's message becomes Error before backing off.
                if (!joined)
                {
                    Error = last?.Message ?? "WebRTC reconnecting…";
                    await Task.Delay(ShowServerReconnect.Delay(attempt++), ct).ConfigureAwait(false);
                }
                last = null;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // Unexpected errors that look like disconnects are shown as "Reconnecting…", and
                // the retry delay uses the same backoff counter.
                Error = ShowServerReconnect.IsDisconnectMessage(ex.Message) ? "Reconnecting…" : ex.Message;
                _logger.LogDebug(ex, "WebRTC source '{Id}' retry", Id);
                try
                {
                    await Task.Delay(ShowServerReconnect.Delay(attempt++), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// A direct join needs both a token and a URL; either alone still goes through the ShowServer.
    /// </summary>
    private bool HasDirectJoin => !string.IsNullOrWhiteSpace(_def.RtcToken) && !string.IsNullOrWhiteSpace(_def.RtcUrl);

    private async Task<ListenerJoinInfo?> ResolveJoinAsync(CancellationToken ct)
    {
        // Builds join details straight from the definition and skips the preview request entirely.
        if (HasDirectJoin)
            return new ListenerJoinInfo(
                _def.RtcUrl!, _def.RtcToken!, _def.RoomName ?? "", _def.Identity ?? "", "room", Array.Empty<string>());
        if (!_showServer.Status.Connected)
            return null;
        // Asks the ShowServer for a preview token for the mapped source id.
        return await _showServer.PreviewAsync(ShowServerSourceId!, ct).ConfigureAwait(false);
    }

    private async Task ConsumeVideoAsync(RemoteVideoTrack track, RemoteTrackPublication? publication, bool isMask, CancellationToken ct)
    {
        try
        {
            var framesSeen = 0;
            // Frames are requested as BGRA; any frame that still arrives in another format is
            // converted below.
            await using var stream = new VideoStream(track, VideoBufferType.Bgra);
            await foreach (var e in stream.WithCancellation(ct))
            {
                var f = e.Frame;
                // Skip degenerate frames that arrive before real video, re-asserting the
                // layer selection every so often while waiting.
                if (f.Width < 2 || f.Height < 2)
                {
                    framesSeen++;
                    // framesSeen counts only undersized frames, so the layer request is re-sent on
                    // the 1st, 30th, 60th and later such frames.
                    if (framesSeen == 1 || framesSeen % 30 == 0)
                        LiveKitHeadlessSubscribe.DemandProgramLayer(publication);
                    continue;
                }
                var bgra = f.Type == VideoBufferType.Bgra ? f.DataBytes : f.Convert(VideoBufferType.Bgra).DataBytes;
                // WebRTC has no alpha plane — a fill/key pair is carried as color + mask tracks.
                // Hold the color until its companion mask lands, then publish it merged in one piece.
                if (_alpha.TryPush(isMask, bgra, f.Width, f.Height,
                        out var frame, out var outWidth, out var outHeight))
                {
                    lock (_gate)
                    {
                        // A new frame object replaces the old one, so readers holding the previous
                        // frame are not affected by later updates.
                        _video = new VideoFrame
                        {
                            Bgra = frame, Width = outWidth, Height = outHeight, TimestampUtc = DateTime.UtcNow
                        };
                        Error = null;
                    }
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.LogDebug(ex, "WebRTC source '{Id}' video ended", Id); }
    }

    private async Task ConsumeAudioAsync(RemoteAudioTrack track, CancellationToken ct)
    {
        try
        {
            // The stream is read as 48 kHz stereo, matching the fixed SampleRate and Channels in
            // each AudioFrame.
            using var reader = new AudioStream(track, 48000, 2);
            await foreach (var e in reader.WithCancellation(ct))
            {
                var bytes = e.Frame.DataBytes;
                // Frames shorter than 4 bytes, less than one stereo pair of 16-bit samples, are
                // skipped.
                if (bytes.Length < 4) continue;
                // Converts 16-bit PCM to floats by dividing by 32768: 16384 becomes 0.5 and -32768
                // becomes -1.0.
                var short16 = new short[bytes.Length / 2];
                Buffer.BlockCopy(bytes, 0, short16, 0, bytes.Length);
                var floats = new float[short16.Length];
                for (var i = 0; i < short16.Length; i++)
                    floats[i] = short16[i] / 32768f;
                lock (_gate)
                {
                    _audio = new AudioFrame
                    {
                        Interleaved = floats,
                        Channels = 2,
                        SampleRate = 48000,
                        TimestampUtc = DateTime.UtcNow
                    };
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { _logger.LogDebug(ex, "WebRTC source '{Id}' audio ended", Id); }
    }

    /// <summary>
    /// Waits at most 2 seconds for the loop and ignores a timeout or failure, then disposes the
    /// token source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        IsOpen = false;
        try { _cts.Cancel(); } catch { }
        if (_run != null)
        {
            try { await _run.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        }
        _cts.Dispose();
    }
}
