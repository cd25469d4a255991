namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// A decoded audio block from an ingest (FFmpeg, NDI): interleaved signed 16-bit little-endian PCM.
/// </summary>
public sealed class IngestAudioFrame
{
    public required byte[] Pcm16 { get; init; }
    public required int Channels { get; init; }
    public required int SampleRate { get; init; }

    /// <summary>
    /// Sample frames per channel, not total samples: receive sources pass it to
    /// PcmConvert.FromPcm16, which multiplies it by the channel count.
    /// </summary>
    public required int SampleCount { get; init; }
}
