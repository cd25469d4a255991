using System.Buffers.Binary;
using System.Text;

namespace TelreLia.Core.Media.TestPatterns;

/// <summary>
/// Identity stamp carried in a frame's pixels, so a frame can be traced end to end through the
/// graph and any byte-exact BGRA path: which generator drew it, its frame number and when.
/// <para>
/// The stamp fills the top-left <see cref="StampWidth"/>×<see cref="StampHeight"/> pixels. Its
/// bytes run row by row through the B, G and R bytes of those pixels (alpha is set opaque and not
/// read):
/// magic "VFID" (4), version 1 (1), frame number uint32 LE (4), UTC ticks int64 LE (8),
/// generator id length (1), generator id UTF-8 (≤255), FNV-1a 32 of all the bytes before it
/// (4, LE). The rest of the block is black. Magic and checksum together make an ordinary picture
/// read as stamped with odds of about 2^-64.
/// </para>
/// </summary>
public static class VideoFrameIdentity
{
    public const int StampWidth = 86;
    public const int StampHeight = 2;

    private const int Capacity = StampWidth * StampHeight * 3;
    private const int HeaderBytes = 18;
    private const int MaxIdBytes = 255;
    private const byte Version = 1;
    private static ReadOnlySpan<byte> Magic => "VFID"u8;

    /// <summary>Writes the stamp into a BGRA frame of at least 86×2 pixels.</summary>
    public static void Stamp(byte[] bgra, int width, int height, string generatorId, uint frameNumber, long utcTicks)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        if (!Fits(bgra, width, height))
            throw new ArgumentException($"A stamp needs a BGRA frame of at least {StampWidth}×{StampHeight} pixels.", nameof(bgra));

        var id = Utf8Prefix(generatorId ?? "", MaxIdBytes);
        Span<byte> data = stackalloc byte[Capacity];
        data.Clear();
        Magic.CopyTo(data);
        data[4] = Version;
        BinaryPrimitives.WriteUInt32LittleEndian(data[5..], frameNumber);
        BinaryPrimitives.WriteInt64LittleEndian(data[9..], utcTicks);
        data[17] = (byte)id.Length;
        id.CopyTo(data[HeaderBytes..]);
        var signed = HeaderBytes + id.Length;
        BinaryPrimitives.WriteUInt32LittleEndian(data[signed..], Fnv1a(data[..signed]));

        var n = 0;
        for (var y = 0; y < StampHeight; y++)
        {
            var row = y * width * 4;
            for (var x = 0; x < StampWidth; x++)
            {
                var p = row + x * 4;
                bgra[p] = data[n++];
                bgra[p + 1] = data[n++];
                bgra[p + 2] = data[n++];
                bgra[p + 3] = 255;
            }
        }
    }

    /// <summary>
    /// Reads the stamp back. False, with empty outputs, for any frame that carries none (black,
    /// other sources, a frame too small or a damaged stamp).
    /// </summary>
    public static bool TryRead(byte[] bgra, int width, int height, out string generatorId, out uint frameNumber, out long utcTicks)
    {
        generatorId = "";
        frameNumber = 0;
        utcTicks = 0;
        if (bgra is null || !Fits(bgra, width, height))
            return false;

        Span<byte> data = stackalloc byte[Capacity];
        var n = 0;
        for (var y = 0; y < StampHeight; y++)
        {
            var row = y * width * 4;
            for (var x = 0; x < StampWidth; x++)
            {
                var p = row + x * 4;
                data[n++] = bgra[p];
                data[n++] = bgra[p + 1];
                data[n++] = bgra[p + 2];
            }
        }

        if (!data[..4].SequenceEqual(Magic) || data[4] != Version)
            return false;
        var signed = HeaderBytes + data[17];
        if (BinaryPrimitives.ReadUInt32LittleEndian(data[signed..]) != Fnv1a(data[..signed]))
            return false;

        frameNumber = BinaryPrimitives.ReadUInt32LittleEndian(data[5..]);
        utcTicks = BinaryPrimitives.ReadInt64LittleEndian(data[9..]);
        generatorId = Encoding.UTF8.GetString(data[HeaderBytes..signed]);
        return true;
    }

    private static bool Fits(byte[] bgra, int width, int height) =>
        width >= StampWidth && height >= StampHeight && bgra.Length >= (long)width * height * 4;

    /// <summary>UTF-8 of the longest whole-character prefix of <paramref name="s"/> within the limit.</summary>
    private static byte[] Utf8Prefix(string s, int maxBytes)
    {
        var bytes = Encoding.UTF8.GetBytes(s);
        if (bytes.Length <= maxBytes)
            return bytes;
        var len = maxBytes;
        // Back off continuation bytes (10xxxxxx) so a character is never cut in half.
        while (len > 0 && (bytes[len] & 0xC0) == 0x80)
            len--;
        return bytes[..len];
    }

    private static uint Fnv1a(ReadOnlySpan<byte> data)
    {
        var h = 2166136261u;
        foreach (var b in data)
        {
            h ^= b;
            h *= 16777619u;
        }
        return h;
    }
}
