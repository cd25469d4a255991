using System.Buffers.Binary;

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
        out int payloadOffset)
    {
        payloadType = 0;
        sequence = 0;
        timestamp = 0;
        ssrc = 0;
        payloadOffset = 0;
        if (packet.Length < 12 || packet[0] >> 6 != 2)
            return false;

        payloadType = (byte)(packet[1] & 0x7F);
        sequence = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(2, 2));
        timestamp = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(4, 4));
        ssrc = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(8, 4));
        var offset = 12 + 4 * (packet[0] & 0x0F);
        if ((packet[0] & 0x10) != 0)
        {
            // The extension header is 4 bytes (profile, length in 32-bit words) plus its words.
            if (packet.Length < offset + 4)
                return false;
            offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset + 2, 2));
        }

        // With P set, the last byte counts the padding bytes at the end, which are not payload.
        var end = (packet[0] & 0x20) != 0 ? packet.Length - packet[^1] : packet.Length;
        if (offset > end)
            return false;
        payloadOffset = offset;
        return true;
    }
}
