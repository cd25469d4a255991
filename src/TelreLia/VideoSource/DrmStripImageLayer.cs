namespace TelreLia.VideoSource;

/// <summary>A DRM strip rendered once, then composed onto each applicable frame.</summary>
public sealed class DrmStripImageLayer
{
    private DrmStripImageLayer()
    {
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Renders the strip for <paramref name="settings"/> with a logo of <paramref name="logoSize"/> px.</summary>
    public static DrmStripImageLayer Create(DrmSettings settings, double logoSize)
        => throw new NotSupportedException("The DRM strip layer is not implemented yet (issue 13)");

    /// <summary>Blends the strip into <paramref name="frame"/>'s pixels at the given offset.</summary>
    public void Compose(BaseVideoFrame frame, int translateX, int translateY)
        => throw new NotSupportedException("The DRM strip layer is not implemented yet (issue 13)");

    /// <summary>Releases the rendered strip.</summary>
    public void Close()
        => throw new NotSupportedException("The DRM strip layer is not implemented yet (issue 13)");
}
