using System.Buffers.Binary;

namespace TelreLia.Io.Audio.Aes67;

/// <summary>
/// RTP framing (RFC 3550) for AES67 (L24 payload, RFC 3190) and the AirPlay audio path: the fixed
/// 12-byte header and the 24-bit sample codec. All fields are big-endian (network order).
/// </summary>
public static class RtpPacket
{
    /// <summary>Size of the fixed header, without CSRCs or extension.</summary>
    public const int HeaderSize = 12;

    // Full scale of a signed 24-bit sample: +1.0 encodes as 2^23-1, and decoding divides by 2^23
    // so -2^23 maps to exactly -1.0.
    private const float L24Max = 8388607f;
    private const float L24Scale = 8388608f;

    /// <summary>Writes a 12-byte RTP header (V=2, no padding, extension or CSRCs, M=0).</summary>
    public static void WriteHeader(Span<byte> dest, byte payloadType, ushort sequence, uint timestamp, uint ssrc)
    {
        dest[0] = 0x80; // V=2, P=0, X=0, CC=0
        dest[1] = (byte)(payloadType & 0x7F); // M=0
        BinaryPrimitives.WriteUInt16BigEndian(dest[2..], sequence);
        BinaryPrimitives.WriteUInt32BigEndian(dest[4..], timestamp);
        BinaryPrimitives.WriteUInt32BigEndian(dest[8..], ssrc);
    }

    /// <summary>Encodes samples as big-endian signed 24-bit; <paramref name="dest"/> holds 3 bytes per sample.</summary>
    public static void EncodeFloatsAsL24(ReadOnlySpan<float> samples, Span<byte> dest)
    {
        for (var i = 0; i < samples.Length; i++)
        {
            var s = float.IsNaN(samples[i]) ? 0f : Math.Clamp(samples[i], -1f, 1f);
            var v = (int)MathF.Round(s * L24Max);
            var o = i * 3;
            dest[o] = (byte)(v >> 16);
            dest[o + 1] = (byte)(v >> 8);
            dest[o + 2] = (byte)v;
        }
    }

    /// <summary>
    /// Decodes big-endian signed 24-bit samples into floats in [-1, 1); returns the number of
    /// samples written, which is the whole 3-byte groups that fit both spans.
    /// </summary>
    public static int DecodeL24AsFloats(ReadOnlySpan<byte> payload, Span<float> dest)
    {
        var n = Math.Min(payload.Length / 3, dest.Length);
        for (var i = 0; i < n; i++)
        {
            var o = i * 3;
            // The top byte goes into bits 24..31 and the arithmetic shift back sign-extends it.
            var v = ((payload[o] << 24) | (payload[o + 1] << 16) | (payload[o + 2] << 8)) >> 8;
            dest[i] = v / L24Scale;
        }

        return n;
    }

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
        if (packet.Length < HeaderSize || packet[0] >> 6 != 2)
            return false;

        var offset = HeaderSize + 4 * (packet[0] & 0x0F); // CSRC list
        if ((packet[0] & 0x10) != 0)
        {
            // Extension: 16-bit profile id, then its length in 32-bit words, then the words.
            if (packet.Length < offset + 4)
                return false;
            offset += 4 + 4 * BinaryPrimitives.ReadUInt16BigEndian(packet[(offset + 2)..]);
        }

        if (offset > packet.Length)
            return false;
        payloadType = (byte)(packet[1] & 0x7F);
        sequence = BinaryPrimitives.ReadUInt16BigEndian(packet[2..]);
        timestamp = BinaryPrimitives.ReadUInt32BigEndian(packet[4..]);
        ssrc = BinaryPrimitives.ReadUInt32BigEndian(packet[8..]);
        payloadOffset = offset;
        return true;
    }
}
