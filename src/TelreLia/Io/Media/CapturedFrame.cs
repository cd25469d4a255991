namespace TelreLia.Io.Media;

/// <summary>
/// One video frame handed to a network sender (NDI, OMT). Pixels are tightly packed BGRA
/// (stride = Width*4), top row first. The size is the frame's own and may differ from the size the
/// sender was created with, so senders lay out each frame from these fields.
/// </summary>
public sealed class CapturedFrame
{
    public required byte[] Bgra { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}
