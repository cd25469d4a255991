namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// A decoded video frame from an ingest (FFmpeg, NDI). Pixels are tightly packed BGRA
/// (stride = Width*4), top row first, because receive sources hand the array straight to a
/// graph VideoFrame without repacking.
/// </summary>
public sealed class IngestVideoFrame
{
    public required byte[] Bgra { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
}
