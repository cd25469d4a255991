/*
 * Publishes composited video and audio to the Show Server over WebRTC. OpenAsync claims a
 * contribution seat, connects the frame publisher to the resolved room URLs with the returned
 * token, and counts the sink as open only when the publisher reports itself connected. Error also
 * serves as status text for operators: disconnected, reconnecting, NDI egress problems, or a
 * waiting-for-media note that SubmitVideo clears once frames flow. ApplyConnectionState and
 * SyncSessionAsync update that status and the display name without reconnecting. The claimed
 * session id is shared by open, sync and dispose, and StopSessionQuietAsync releases it on
 * cancellation, failure or disposal.
 */
using TelreLia.Core.Intercom;
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Rtc;
using TelreLia.MediaNode.ShowServer;
using Microsoft.Extensions.Logging;

namespace TelreLia.MediaNode.Sinks;

/// <summary>Publishes composited frames to ShowServer via LiveKit.</summary>
public sealed class WebRtcContributeSink : IMediaSink
{
    readonly IShowServerSession _showServer;
    readonly IWebRtcFramePublisher _publisher;
    readonly ILogger _logger;
    string? _sessionId;

    public WebRtcContributeSink(SinkDefinition def, IShowServerSession showServer, IWebRtcFramePublisher publisher, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        // Falls back from DisplayName to Name to Label, and Label itself falls back to Id.
        DisplayName = string.IsNullOrWhiteSpace(def.DisplayName)
            ? (string.IsNullOrWhiteSpace(def.Name) ? Label : def.Name)
            : def.DisplayName;
        Keyed = def.Keyed;
        AutoNdi = def.AutoNdi;
        Identity = string.IsNullOrWhiteSpace(def.Identity)
            ? ContributeIdentity.NewMediaNodeIdentity()
            : ContributeIdentity.Normalize(def.Identity, "JalroLor");
        _showServer = showServer;
        _publisher = publisher;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        // Video publishing is configured once, from the definition's size and frame rate, before
        // any connect.
        _publisher.ConfigureVideo(WebRtcVideoPublish.FromSink(def.Width, def.Height, def.Fps));
    }

    public string Id { get; }
    public string Kind => "webrtc";
    public string Label { get; }
    public string DisplayName { get; private set; }
    public string Identity { get; private set; }
    public bool Keyed { get; }
    public bool? AutoNdi { get; }
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }
    public VideoFrame? LastVideo { get; private set; }
    public AudioFrame? LastAudio { get; private set; }
    internal bool PublisherConnected => _publisher.IsConnected;

    /// <summary>Align sink state with ShowServer + LiveKit without tearing down a healthy media session.</summary>
    internal void ApplyConnectionState(ShowServerStatusDto ss)
    {
        // When open with a live publisher, only a stale disconnect message is cleared; other
        // errors, such as NDI egress problems, are kept.
        if (IsOpen && _publisher.IsConnected)
        {
            if (ShowServerReconnect.IsDisconnectMessage(Error))
                Error = null;
            return;
        }

        // The server is up but the publisher is not. An open sink reports a reconnect, and a sink
        // that never opened keeps its existing error.
        if (ss.Connected)
        {
            if (IsOpen)
                Error = "LiveKit publisher disconnected — reconnecting…";
            return;
        }

        Error = ss.Reconnecting ? "Reconnecting…" : "ShowServer is not connected";
    }

    public async Task OpenAsync(CancellationToken ct = default)
    {
        // Without a connected Show Server, the sink stays closed and only sets status text; it
        // does not throw.
        if (!_showServer.Status.Connected)
        {
            Error = _showServer.Status.Reconnecting ? "Reconnecting…" : "ShowServer is not connected";
            IsOpen = false;
            return;
        }

        try
        {
            // The seat is claimed with CancellationToken.None so the call completes and its
            // session id is known; the caller's token is checked right after, and the seat is
            // stopped if it was cancelled.
            var join = await _showServer.StartContributeAsync(
                new StartContributeArgs(DisplayName, Identity, Keyed, AutoNdi),
                CancellationToken.None).ConfigureAwait(false);
            _sessionId = join.SessionId;
            // The server's returned identity replaces the requested one and is reused by later
            // syncs.
            Identity = join.Identity;

            // START already created join.SessionId — stop it again when the operator
            // cancelled while it was being created.
            if (ct.IsCancellationRequested)
            {
                await StopSessionQuietAsync().ConfigureAwait(false);
                Error = null;
                IsOpen = false;
                ct.ThrowIfCancellationRequested();
            }

            var rtcUrls = _showServer.ResolveRtcUrls(join.RtcUrl, join.DirectRtcUrls);
            await _publisher.ConnectAsync(rtcUrls, join.RtcToken, Keyed, ct).ConfigureAwait(false);
            // Open state comes from the publisher's reported connection, not from ConnectAsync
            // returning without error.
            IsOpen = _publisher.IsConnected;
            Error = EgressOrConnectError(join, IsOpen);
            // With auto-NDI and an advertised NDI name, the status shows a waiting note until
            // SubmitVideo sees the first frame on a connected publisher.
            if (IsOpen && string.IsNullOrWhiteSpace(Error) && join.AutoNdi
                && !string.IsNullOrWhiteSpace(join.NdiName))
            {
                Error = WaitingForWebRtcMedia(join.NdiName);
            }
        }
        catch (OperationCanceledException ex)
        {
            // The seat is released for any cancellation, but the exception is rethrown only when
            // the caller's token was cancelled; other cancellations leave the sink degraded.
            Error = OperatorFault.From(ex, ct.IsCancellationRequested);
            IsOpen = false;
            await StopSessionQuietAsync().ConfigureAwait(false);
            if (ct.IsCancellationRequested)
                throw;
        }
        catch (Exception ex)
        {
            // If OperatorFault.From yields null, a generic start-failure message is used.
            Error = OperatorFault.From(ex, false) ?? "WebRTC output failed to start.";
            IsOpen = false;
            _logger.LogWarning(ex, "WebRTC sink '{Id}' degraded", Id);
            await StopSessionQuietAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Pipeline rename — update ShowServer display name without dropping the live publish session.</summary>
    public async Task SyncSessionAsync(string? displayName, CancellationToken ct = default)
    {
        // A blank name keeps the current DisplayName; otherwise the trimmed value is used.
        if (!string.IsNullOrWhiteSpace(displayName))
            DisplayName = displayName.Trim();

        if (!IsOpen || !_showServer.Status.Connected)
            return;

        try
        {
            // StartContributeAsync is called again with the same identity to push the new name,
            // and the returned session id replaces the stored one.
            var join = await _showServer.StartContributeAsync(
                new StartContributeArgs(DisplayName, Identity, Keyed, AutoNdi),
                ct).ConfigureAwait(false);
            _sessionId = join.SessionId;
            Identity = join.Identity;
            // With AutoNdi true, egress errors are recomputed from the reply; otherwise any
            // NDI-related error text is cleared.
            if (AutoNdi == true)
            {
                Error = EgressOrConnectError(join, IsOpen);
            }
            else if (Error != null && Error.Contains("NDI", StringComparison.OrdinalIgnoreCase))
            {
                Error = null;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Sync is advisory — avoid unobserved task exceptions when the pipeline tears down mid-sync.
        }
        catch (Exception ex)
        {
            // Other sync failures are logged at debug level and leave the sink's state unchanged.
            _logger.LogDebug(ex, "WebRTC sink '{Id}' display sync", Id);
        }
    }

    public void SubmitVideo(VideoFrame frame)
    {
        LastVideo = frame;
        if (!IsOpen)
            return;
        _publisher.SubmitFill(frame);
        // The first frame submitted while the publisher is connected clears the waiting-for-media
        // note.
        if (IsWaitingForWebRtcMedia(Error) && _publisher.IsConnected)
            Error = null;
    }

    public void SubmitAudio(AudioFrame frame)
    {
        LastAudio = frame;
        if (!IsOpen)
            return;
        _publisher.SubmitAudio(frame);
    }

    public async ValueTask DisposeAsync()
    {
        // The publisher is disposed before the seat is released.
        IsOpen = false;
        await _publisher.DisposeAsync().ConfigureAwait(false);
        await StopSessionQuietAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Precedence: with auto-NDI, a reported EgressError wins, then a missing EgressId; only after
    /// those does a failed connection matter. For example, AutoNdi true with an EgressId and
    /// connected gives null.
    /// </summary>
    static string? EgressOrConnectError(ContributeJoinInfo join, bool connected)
    {
        if (join.AutoNdi && !string.IsNullOrWhiteSpace(join.EgressError))
            return join.EgressError;
        if (join.AutoNdi && string.IsNullOrWhiteSpace(join.EgressId))
            return "ShowServer did not start NDI egress on the venue host.";
        if (!connected)
            return "LiveKit publisher did not connect";
        return null;
    }

    internal static string WaitingForWebRtcMedia(string ndiName) =>
        $"Venue NDI '{ndiName}' advertised — waiting for WebRTC media";

    /// <summary>
    /// Matches the phrase that WaitingForWebRtcMedia builds, ignoring case, so the note can be
    /// recognised and cleared.
    /// </summary>
    internal static bool IsWaitingForWebRtcMedia(string? error) =>
        !string.IsNullOrWhiteSpace(error)
        && error.Contains("waiting for WebRTC media", StringComparison.OrdinalIgnoreCase);

    async Task StopSessionQuietAsync()
    {
        // A null id means no seat is held, so repeated calls do nothing.
        if (_sessionId == null)
            return;
        try
        {
            // CancellationToken.None keeps a cancelled caller from skipping the release; any
            // failure is swallowed and the id is cleared anyway.
            await _showServer.StopContributeAsync(_sessionId, CancellationToken.None);
        }
        catch
        {
            // best effort
        }

        _sessionId = null;
    }
}
