namespace TelreLia.VideoSource;

/// <summary>
/// A video frame the DRM overlay draws onto in place: tightly packed RGBA (stride = Width*4), top row
/// first.
/// </summary>
public sealed class BaseVideoFrame
{
    public int Width { get; init; }

    public int Height { get; init; }

    public required byte[] Rgba { get; init; }
}
