using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Encodes BGRA frames into small JPEG or PNG thumbnails for monitoring.
/// </summary>
public static class BgraJpegThumbnail
{
    /// <summary>True when the requested format is PNG.</summary>
    public static bool WantsPng(string? format) =>
        string.Equals(format, "png", StringComparison.OrdinalIgnoreCase)
        || string.Equals(format, "image/png", StringComparison.OrdinalIgnoreCase);

    /// <summary>JPEG scaled down to at most <paramref name="maxWidth"/>; null on failure.</summary>
    public static byte[]? Encode(byte[] bgra, int width, int height, int maxWidth, int quality) =>
        EncodeWith(bgra, width, height, maxWidth, new JpegEncoder { Quality = Math.Clamp(quality, 1, 100) });

    /// <summary>PNG scaled down to at most <paramref name="maxWidth"/>; null on failure.</summary>
    public static byte[]? EncodePng(byte[] bgra, int width, int height, int maxWidth) =>
        EncodeWith(bgra, width, height, maxWidth, new PngEncoder());

    private static byte[]? EncodeWith(byte[] bgra, int width, int height, int maxWidth, IImageEncoder encoder)
    {
        if (width <= 0 || height <= 0 || bgra.Length < width * height * 4)
            return null;
        try
        {
            using var image = Image.LoadPixelData<Bgra32>(bgra.AsSpan(0, width * height * 4), width, height);
            // Only downscaling: a thumbnail never grows past the frame, and the aspect is kept.
            if (maxWidth > 0 && width > maxWidth)
                image.Mutate(x => x.Resize(maxWidth, Math.Max(1, (int)Math.Round(height * (double)maxWidth / width))));
            using var ms = new MemoryStream();
            image.Save(ms, encoder);
            return ms.ToArray();
        }
        catch (Exception ex) when (ex is ImageFormatException or InvalidOperationException or ArgumentException)
        {
            return null;
        }
    }
}
