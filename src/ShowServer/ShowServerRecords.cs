/*
 * Immutable records hold parsed show-server join responses for contributors and listeners,
 * interactive display state, and the arguments for starting a contribution; they carry data only,
 * with InteractiveInfo nesting its InteractiveSurfaceInfo displays.
 */
namespace TelreLia.MediaNode.ShowServer;

/// <summary>Parsed contribute join response.</summary>
public sealed record ContributeJoinInfo(
    string SessionId,
    string DisplayName,
    string Identity,
    string RoomName,
    string RtcUrl,
    string RtcToken,
    IReadOnlyList<string> DirectRtcUrls,
    bool SidecarReady,
    bool AutoNdi,
    string NdiName,
    bool Alpha,
    string? EgressId = null,
    string? EgressError = null);

/// <summary>Parsed listener join response.</summary>
public sealed record ListenerJoinInfo(
    string RtcUrl,
    string RtcToken,
    string RoomName,
    string Identity,
    string Kind,
    IReadOnlyList<string> DirectRtcUrls);

/// <summary>An interactive display surface.</summary>
public sealed record InteractiveSurfaceInfo(
    string Id,
    string Label,
    string Url,
    string Path);

/// <summary>Interactive state.</summary>
public sealed record InteractiveInfo(
    string? SystemId,
    string Title,
    bool Running,
    IReadOnlyList<InteractiveSurfaceInfo> Displays);

/// <summary>
/// Arguments for starting a contribute session; AutoNdi defaults to null, so callers can leave it
/// unspecified instead of choosing true or false.
/// </summary>
public sealed record StartContributeArgs(
    string DisplayName,
    string Identity,
    bool Alpha,
    bool? AutoNdi = null);
