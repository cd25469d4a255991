namespace TelreLia.VideoSource;

/// <summary>A video frame the DRM overlay draws onto in place.</summary>
public sealed class BaseVideoFrame
{
    public int Width { get; init; }
}
