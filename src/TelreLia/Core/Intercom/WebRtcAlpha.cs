namespace TelreLia.Core.Intercom;

/// <summary>
/// WebRTC carries no alpha plane, so a keyed picture travels as a colour ("video") track plus a
/// grey "mask" track.
/// </summary>
public static class WebRtcAlpha
{
    /// <summary>Whether a remote track with this name carries the mask.</summary>
    public static bool IsMaskTrack(string trackName)
        => throw new NotSupportedException("WebRTC alpha tracks are not implemented yet (issue 11)");

    /// <summary>
    /// Splits BGRA with alpha into an opaque fill and a grey mask whose luma is the alpha, both
    /// BGRA of the same size.
    /// </summary>
    public static void SplitFillAndMask(byte[] bgra, int width, int height, out byte[] fill, out byte[] mask)
        => throw new NotSupportedException("WebRTC alpha tracks are not implemented yet (issue 11)");
}
