namespace TelreLia.MediaNode;

/// <summary>
/// Decoded video frame used by the media graph, in BGRA layout.
/// Top-to-bottom, <see cref="Stride"/> bytes per row, <see cref="Width"/>×<see cref="Height"/> pixels.
/// </summary>
public sealed class VideoFrame
{
    public required byte[] Bgra { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    /// <summary>
    /// Rows are tightly packed at 4 bytes per pixel; a 1920-wide frame gives a stride of 7680 with
    /// no padding.
    /// </summary>
    public int Stride => Width * 4;
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Decoded audio block from a source (interleaved float32).
/// </summary>
public sealed class AudioFrame
{
    public required float[] Interleaved { get; init; }
    public required int Channels { get; init; }
    public required int SampleRate { get; init; }
    /// <summary>
    /// Zero channels yields 0 instead of dividing by zero; for 960 samples in stereo the result is
    /// 480.
    /// </summary>
    public int FramesPerChannel => Channels > 0 ? Interleaved.Length / Channels : 0;
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}
