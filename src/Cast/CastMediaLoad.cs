namespace TelreLia.MediaNode.Cast;

/// <summary>LOAD payload for an HTTP HLS/WebM URL on the receiver's LAN.</summary>
public sealed record CastMediaLoad(string ContentId, string ContentType, bool Live);
