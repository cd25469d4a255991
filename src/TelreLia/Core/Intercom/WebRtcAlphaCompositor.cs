namespace TelreLia.Core.Intercom;

/// <summary>
/// Merges a subscribed fill track and its mask track back into BGRA with alpha. The video and mask
/// readers call it from their own tasks.
/// </summary>
public sealed class WebRtcAlphaCompositor
{
    /// <summary>Set once a mask track is seen; until then fill frames pass straight through.</summary>
    public bool ExpectMask { get; set; }

    /// <summary>
    /// Offers one fill or mask frame; true when a finished frame is ready in
    /// <paramref name="frame"/>.
    /// </summary>
    public bool TryPush(bool isMask, byte[] bgra, int width, int height, out byte[] frame, out int outWidth, out int outHeight)
        => throw new NotSupportedException("The WebRTC alpha compositor is not implemented yet (issue 11)");
}
