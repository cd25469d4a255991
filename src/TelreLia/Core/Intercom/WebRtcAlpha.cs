namespace TelreLia.Core.Intercom;

/// <summary>
/// WebRTC carries no alpha plane, so a keyed picture travels as a colour ("video") track plus a
/// grey "mask" track.
/// </summary>
public static class WebRtcAlpha
{
    /// <summary>Name of the track that carries the mask.</summary>
    public const string MaskTrackName = "mask";

    /// <summary>Whether a remote track with this name carries the mask.</summary>
    public static bool IsMaskTrack(string trackName)
        => string.Equals(trackName?.Trim(), MaskTrackName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits BGRA with alpha into an opaque fill and a grey mask whose luma is the alpha, both
    /// BGRA of the same size.
    /// </summary>
    public static void SplitFillAndMask(byte[] bgra, int width, int height, out byte[] fill, out byte[] mask)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        int n = width * height * 4;
        if (width <= 0 || height <= 0 || bgra.Length < n)
            throw new ArgumentException($"Expected {width}x{height} BGRA", nameof(bgra));
        fill = new byte[n];
        mask = new byte[n];
        for (int p = 0; p < n; p += 4)
        {
            byte a = bgra[p + 3];
            fill[p] = bgra[p];
            fill[p + 1] = bgra[p + 1];
            fill[p + 2] = bgra[p + 2];
            fill[p + 3] = 255;
            mask[p] = a;
            mask[p + 1] = a;
            mask[p + 2] = a;
            mask[p + 3] = 255;
        }
    }
}
