namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Encodes BGRA frames into small JPEG or PNG thumbnails for monitoring.
/// Compile-only for now: completed by issue 3.
/// </summary>
public static class BgraJpegThumbnail
{
    private const string Pending = "BgraJpegThumbnail is completed by issue 3 (control planes).";

    /// <summary>True when the requested format is PNG.</summary>
    public static bool WantsPng(string? format) => throw new NotSupportedException(Pending);

    /// <summary>JPEG scaled down to at most <paramref name="maxWidth"/>; null on failure.</summary>
    public static byte[]? Encode(byte[] bgra, int width, int height, int maxWidth, int quality) =>
        throw new NotSupportedException(Pending);

    /// <summary>PNG scaled down to at most <paramref name="maxWidth"/>; null on failure.</summary>
    public static byte[]? EncodePng(byte[] bgra, int width, int height, int maxWidth) =>
        throw new NotSupportedException(Pending);
}
