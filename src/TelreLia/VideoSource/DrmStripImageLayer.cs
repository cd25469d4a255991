namespace TelreLia.VideoSource;

/// <summary>
/// A DRM strip rendered once, then composed onto each applicable frame. The strip's art (provider
/// logo, theme) is not part of this repository, so it renders a blank placeholder band of the size the
/// art would take: one logo high, four logos wide (the logo and its caption), both times Scale.
/// </summary>
public sealed class DrmStripImageLayer
{
    /// <summary>Placeholder colour, RGBA: dark grey, three quarters opaque.</summary>
    private static readonly byte[] Fill = [0x20, 0x20, 0x20, 0xC0];

    private byte[] _rgba;

    private DrmStripImageLayer(int width, int height, byte[] rgba)
    {
        Width = width;
        Height = height;
        _rgba = rgba;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>
    /// Renders the strip for <paramref name="settings"/> with a logo of <paramref name="logoSize"/> px.
    /// A size that rounds to zero gives an empty layer, which the overlay does not cache.
    /// </summary>
    public static DrmStripImageLayer Create(DrmSettings settings, double logoSize)
    {
        var height = Math.Max(0, (int)Math.Round(logoSize * settings.Scale));
        var width = height * 4;
        var rgba = new byte[width * height * 4];
        for (var i = 0; i < rgba.Length; i += 4)
            Fill.CopyTo(rgba, i);
        return new DrmStripImageLayer(width, height, rgba);
    }

    /// <summary>
    /// Blends the strip over <paramref name="frame"/>'s pixels with its top-left corner at the given
    /// offset; the parts outside the frame are clipped. Does nothing once closed.
    /// </summary>
    public void Compose(BaseVideoFrame frame, int translateX, int translateY)
    {
        var x0 = Math.Max(0, translateX);
        var y0 = Math.Max(0, translateY);
        var x1 = Math.Min(frame.Width, translateX + Width);
        var y1 = Math.Min(frame.Height, translateY + Height);
        if (_rgba.Length == 0 || x0 >= x1 || y0 >= y1)
            return;
        var dst = frame.Rgba;
        for (var y = y0; y < y1; y++)
        {
            for (var x = x0; x < x1; x++)
            {
                var s = ((y - translateY) * Width + (x - translateX)) * 4;
                var d = (y * frame.Width + x) * 4;
                var a = _rgba[s + 3];
                for (var c = 0; c < 3; c++)
                    dst[d + c] = (byte)((_rgba[s + c] * a + dst[d + c] * (255 - a) + 127) / 255);
                // Alpha composites "over": the result is at least as opaque as either layer.
                dst[d + 3] = (byte)(a + (dst[d + 3] * (255 - a) + 127) / 255);
            }
        }
    }

    /// <summary>Releases the rendered strip; later composes draw nothing.</summary>
    public void Close() => _rgba = [];
}
