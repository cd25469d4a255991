namespace TelreLia.Io.Audio.Aes67;

/// <summary>
/// RTP framing for AES67 (L24 payload) and the AirPlay audio path: the fixed 12-byte header and
/// the 24-bit sample codec. Compile-only for now: completed by issue 8.
/// </summary>
public static class RtpPacket
{
    private const string Pending = "RtpPacket is not written yet (issue 8)";

    /// <summary>Writes a 12-byte RTP header (V=2, no padding, extension or CSRCs, M=0).</summary>
    public static void WriteHeader(Span<byte> dest, byte payloadType, ushort sequence, uint timestamp, uint ssrc) =>
        throw new NotSupportedException(Pending);

    /// <summary>Encodes samples as big-endian signed 24-bit; <paramref name="dest"/> holds 3 bytes per sample.</summary>
    public static void EncodeFloatsAsL24(ReadOnlySpan<float> samples, Span<byte> dest) =>
        throw new NotSupportedException(Pending);

    /// <summary>
    /// Reads an RTP header; false unless it is version 2 and complete. <paramref name="payloadOffset"/>
    /// skips the CSRC list and any header extension.
    /// </summary>
    public static bool TryParseHeader(
        ReadOnlySpan<byte> packet,
        out byte payloadType,
        out ushort sequence,
        out uint timestamp,
        out uint ssrc,
        out int payloadOffset) =>
        throw new NotSupportedException(Pending);
}
