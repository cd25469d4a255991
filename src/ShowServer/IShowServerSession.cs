namespace TelreLia.MediaNode.ShowServer;

public sealed record ShowServerConnectRequest(
    string BaseUrl,
    string? Username = null,
    string? Password = null,
    string? Token = null,
    string? RtcUrl = null,
    IReadOnlyList<string>? DirectRtcUrls = null);

/// <summary>
/// Reconnecting only matters while Connected is false; it picks the message the sinks show.
/// </summary>
public sealed record ShowServerStatusDto(
    bool Connected,
    string BaseUrl,
    string? Username = null,
    string? Error = null,
    string? RtcUrl = null,
    bool Reconnecting = false);

/// <summary>
/// Live marks whether the source is currently publishing; Media, Identity and SubKind may be
/// absent.
/// </summary>
public sealed record WebRtcSourceInfo(
    string Id,
    string Kind,
    string Name,
    string RoomName,
    string WebRtcServerId,
    bool Live,
    string? Media,
    string? Identity,
    string? SubKind);

/// <summary>
/// One engine's connection to its Show Server.
/// </summary>
public interface IShowServerSession : IAsyncDisposable
{
    /// <summary>Current connection status.</summary>
    ShowServerStatusDto Status { get; }

    /// <summary>
    /// Direct room URLs known to this session.
    /// </summary>
    IReadOnlyList<string> DirectRtcUrls { get; }

    /// <summary>
    /// Connects to the Show Server and returns the resulting status.
    /// </summary>
    Task<ShowServerStatusDto> ConnectAsync(ShowServerConnectRequest request, CancellationToken ct = default);

    /// <summary>
    /// Counterpart to ConnectAsync; Status reports the result.
    /// </summary>
    Task DisconnectAsync(CancellationToken ct = default);

    /// <summary>
    /// The ids of these sources are what PreviewAsync takes as sourceId.
    /// </summary>
    Task<IReadOnlyList<WebRtcSourceInfo>> ListSourcesAsync(CancellationToken ct = default);

    /// <summary>
    /// Lists the interactives known to the Show Server.
    /// </summary>
    Task<IReadOnlyList<InteractiveInfo>> ListInteractivesAsync(CancellationToken ct = default);

    /// <summary>
    /// Claims a contribution seat.
    /// </summary>
    Task<ContributeJoinInfo> StartContributeAsync(StartContributeArgs args, CancellationToken ct = default);

    /// <summary>
    /// Releases a seat claimed with StartContributeAsync, using that seat's session id.
    /// </summary>
    Task StopContributeAsync(string sessionId, CancellationToken ct = default);

    /// <summary>
    /// Gets a listener join for a source.
    /// </summary>
    Task<ListenerJoinInfo> PreviewAsync(string sourceId, CancellationToken ct = default);

    /// <summary>
    /// Resolves the candidate room URLs the engine should use for a source, from the given
    /// <paramref name="rtcUrl"/> and the session's direct URLs.
    /// </summary>
    IReadOnlyList<string> ResolveRtcUrls(string rtcUrl, IReadOnlyList<string> sessionDirect);
}
