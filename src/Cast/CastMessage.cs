/*
 * Carries a Cast envelope and converts it to and from the protobuf wire format, framed by a 4-byte
 * big-endian body length. EncodeBody writes fields 1 to 7 by hand using varint and
 * length-delimited encodings. TryDecodeBody walks the same tag/value pairs, keeping defaults for
 * absent fields. ReadAsync reads a length header and then exactly that many bytes from a stream.
 * WriteAsync sends a whole encoded frame in one write.
 */
using System.Buffers.Binary;
using System.Text;

namespace TelreLia.MediaNode.Cast;

/// <summary>One Cast_V2 envelope (payload is UTF-8 JSON or binary).</summary>
public readonly record struct CastMessage(
    string SourceId,
    string DestinationId,
    string Namespace,
    string? PayloadUtf8,
    byte[]? PayloadBinary = null)
{
    /// <summary>
    /// An empty array counts as non-binary, so the encoder sends it as a string payload instead.
    /// </summary>
    public bool IsBinary => PayloadBinary is { Length: > 0 };
}

/// <summary>Minimal protobuf wire for Cast CastMessage (big-endian u32 length prefix).</summary>
public static class CastMessageCodec
{
    /// <summary>
    /// 1 MiB (1,048,576 bytes) limit on the body length, enforced by both decode paths before any
    /// allocation or slicing.
    /// </summary>
    public const int MaxPayload = 1024 * 1024;

    public static byte[] EncodeFrame(CastMessage message)
    {
        var body = EncodeBody(message);
        // A 100-byte body, for example, becomes a 104-byte frame starting 00 00 00 64.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(0, 4), (uint)body.Length);
        body.CopyTo(frame.AsSpan(4));
        return frame;
    }

    public static byte[] EncodeBody(CastMessage message)
    {
        using var ms = new MemoryStream(256);
        WriteVarintField(ms, 1, 0); // protocol version
        // Empty ids are replaced with the same defaults the decoder assumes when these fields are
        // absent.
        WriteString(ms, 2, string.IsNullOrEmpty(message.SourceId) ? "sender-0" : message.SourceId);
        WriteString(ms, 3, string.IsNullOrEmpty(message.DestinationId) ? "receiver-0" : message.DestinationId);
        WriteString(ms, 4, message.Namespace);
        if (message.IsBinary)
        {
            // Field 5 selects the payload kind: 1 means binary in field 7, and 0 means UTF-8 text
            // in field 6.
            WriteVarintField(ms, 5, 1);
            WriteBytes(ms, 7, message.PayloadBinary!);
        }
        else
        {
            WriteVarintField(ms, 5, 0);
            WriteString(ms, 6, message.PayloadUtf8 ?? "");
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Bytes after the declared length are ignored. A zero length reaches TryDecodeBody and fails
    /// there because the namespace is empty.
    /// </summary>
    public static bool TryDecodeFrame(ReadOnlySpan<byte> frame, out CastMessage message)
    {
        message = default;
        if (frame.Length < 4)
            return false;
        var length = BinaryPrimitives.ReadUInt32BigEndian(frame);
        if (length > MaxPayload || frame.Length < 4 + (int)length)
            return false;
        return TryDecodeBody(frame.Slice(4, (int)length), out message);
    }

    /// <summary>
    /// Returns null on end of stream within the header or body, a zero or oversized length, or a
    /// body that does not decode.
    /// </summary>
    public static async Task<CastMessage?> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        if (!await ReadExactAsync(stream, header, ct).ConfigureAwait(false))
            return null;
        var length = BinaryPrimitives.ReadUInt32BigEndian(header);
        if (length == 0 || length > MaxPayload)
            return null;
        var body = new byte[length];
        if (!await ReadExactAsync(stream, body, ct).ConfigureAwait(false))
            return null;
        return TryDecodeBody(body, out var msg) ? msg : null;
    }

    public static Task WriteAsync(Stream stream, CastMessage message, CancellationToken ct) =>
        stream.WriteAsync(EncodeFrame(message), ct).AsTask();

    /// <summary>
    /// Loops because a single ReadAsync may return fewer bytes than requested. A read of 0 means
    /// the stream ended.
    /// </summary>
    private static async Task<bool> ReadExactAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var filled = 0;
        while (filled < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(filled, buffer.Length - filled), ct).ConfigureAwait(false);
            if (n == 0)
                return false;
            filled += n;
        }

        return true;
    }

    public static bool TryDecodeBody(ReadOnlySpan<byte> body, out CastMessage message)
    {
        message = default;
        string source = "sender-0", dest = "receiver-0", ns = "", payload = "";
        byte[]? binary = null;
        var payloadType = 0;
        var i = 0;
        while (i < body.Length)
        {
            if (!TryReadVarint(body, ref i, out var tag))
                return false;
            // The low 3 bits are the wire type and the rest is the field number. For example, tag
            // 0x22 (34) gives field 4 with wire type 2.
            var field = (int)(tag >> 3);
            var wire = (int)(tag & 7);
            if (wire == 0)
            {
                // Varint values are read for every field to advance i, but only field 5 is kept.
                if (!TryReadVarint(body, ref i, out var v))
                    return false;
                if (field == 5)
                    payloadType = (int)v;
            }
            else if (wire == 2)
            {
                // The length is checked against the remaining bytes before slicing, so a truncated
                // field fails instead of throwing.
                if (!TryReadVarint(body, ref i, out var len) || len > (uint)(body.Length - i))
                    return false;
                var span = body.Slice(i, (int)len);
                i += (int)len;
                // Length-delimited fields other than 2, 3, 4, 6 and 7 are skipped.
                switch (field)
                {
                    case 2:
                        source = Encoding.UTF8.GetString(span);
                        break;
                    case 3:
                        dest = Encoding.UTF8.GetString(span);
                        break;
                    case 4:
                        ns = Encoding.UTF8.GetString(span);
                        break;
                    case 6:
                        payload = Encoding.UTF8.GetString(span);
                        break;
                    case 7:
                        binary = span.ToArray();
                        break;
                }
            }
            else
                return false;
        }

        // Only payload type 1 yields a binary message; Binary stays null if field 7 was missing.
        // Any other value yields a text message.
        message = payloadType == 1
            ? new CastMessage(source, dest, ns, null, binary)
            : new CastMessage(source, dest, ns, payload);
        // A message without a namespace is rejected, although message has already been filled in.
        return ns.Length > 0;
    }

    private static void WriteString(Stream s, int field, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        WriteBytes(s, field, bytes);
    }

    private static void WriteBytes(Stream s, int field, byte[] bytes)
    {
        // The tag for length-delimited fields is field<<3|2, so field 6 is written as 0x32.
        WriteVarint(s, (uint)((field << 3) | 2));
        WriteVarint(s, (uint)bytes.Length);
        s.Write(bytes);
    }

    private static void WriteVarintField(Stream s, int field, uint value)
    {
        WriteVarint(s, (uint)(field << 3));
        WriteVarint(s, value);
    }

    /// <summary>
    /// Writes 7 bits at a time, least significant first, with the high bit set on every byte except
    /// the last. For example, 300 becomes 0xAC 0x02.
    /// </summary>
    private static void WriteVarint(Stream s, uint value)
    {
        while (value >= 0x80)
        {
            s.WriteByte((byte)(value | 0x80));
            value >>= 7;
        }

        s.WriteByte((byte)value);
    }

    /// <summary>
    /// Accepts at most 5 bytes (shifts 0 to 28). A continuation bit on the fifth byte, or running
    /// out of data, returns false. Bits beyond 32 in the fifth byte are lost in the shift.
    /// </summary>
    private static bool TryReadVarint(ReadOnlySpan<byte> data, ref int i, out uint value)
    {
        value = 0;
        var shift = 0;
        while (i < data.Length && shift <= 28)
        {
            var b = data[i++];
            value |= (uint)(b & 0x7f) << shift;
            if ((b & 0x80) == 0)
                return true;
            shift += 7;
        }

        return false;
    }
}
