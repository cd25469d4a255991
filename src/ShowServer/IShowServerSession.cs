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
