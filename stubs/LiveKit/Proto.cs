// Stand-in for the LiveKit .NET SDK (namespace LiveKit.Proto): only the enums and FFI request
// messages the engine names. RoomOptions and TrackPublishOptions live in LiveKit.Rtc only, so
// files that import both namespaces see one of each.
namespace LiveKit.Proto;

/// <summary>State of a room's connection, as raised by Room.ConnectionStateChanged.</summary>
public enum ConnectionState
{
    ConnDisconnected = 0,
    ConnConnected = 1,
    ConnReconnecting = 2,
}

/// <summary>Why a room was disconnected, as raised by Room.Disconnected.</summary>
public enum DisconnectReason
{
    UnknownReason = 0,
    ClientInitiated = 1,
}

/// <summary>Media kind of a track publication.</summary>
public enum TrackKind
{
    KindUnknown = 0,
    KindAudio = 1,
    KindVideo = 2,
}

/// <summary>Pixel layout of a video frame's buffer; the engine only uses BGRA.</summary>
public enum VideoBufferType
{
    Bgra = 3,
}

/// <summary>Rotation carried with a captured video frame.</summary>
public enum VideoRotation
{
    _0 = 0,
}

/// <summary>Simulcast layer a subscriber asks for.</summary>
public enum VideoQuality
{
    QualityHigh = 2,
}

/// <summary>One request to the SDK's native FFI; exactly one member is set.</summary>
public sealed class FfiRequest
{
    public EnableRemoteTrackPublicationRequest? EnableRemoteTrackPublication { get; set; }
    public UpdateRemoteTrackPublicationDimensionRequest? UpdateRemoteTrackPublicationDimension { get; set; }
    public SetRemoteTrackPublicationQualityRequest? SetRemoteTrackPublicationQuality { get; set; }
    public EnableRemoteTrackRequest? EnableRemoteTrack { get; set; }
}

/// <summary>The FFI's answer to a request; the engine ignores its content.</summary>
public sealed class FfiResponse
{
}

/// <summary>Enables or disables media delivery for a remote publication.</summary>
public sealed class EnableRemoteTrackPublicationRequest
{
    public ulong TrackPublicationHandle { get; set; }
    public bool Enabled { get; set; }
}

/// <summary>Asks for the downlink layer that fits the given size.</summary>
public sealed class UpdateRemoteTrackPublicationDimensionRequest
{
    public ulong TrackPublicationHandle { get; set; }
    public uint Width { get; set; }
    public uint Height { get; set; }
}

/// <summary>Asks for a given simulcast quality of a remote publication.</summary>
public sealed class SetRemoteTrackPublicationQualityRequest
{
    public ulong TrackPublicationHandle { get; set; }
    public VideoQuality Quality { get; set; }
}

/// <summary>Enables or disables a subscribed remote track.</summary>
public sealed class EnableRemoteTrackRequest
{
    public ulong TrackHandle { get; set; }
    public bool Enabled { get; set; }
}
