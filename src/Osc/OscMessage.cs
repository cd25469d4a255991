/*
 * Holds one OSC message and converts it to and from the wire format. On the wire, strings are
 * NUL-terminated and padded to four bytes, and numbers are big-endian. Parse reads the address,
 * the comma-led type-tag string and then one payload per tag, moving a shared position forward
 * through the Read helpers. ParsePacket and ParseBundle add bundles by slicing each element and
 * parsing it recursively. ToBytes writes the same layout for int, float, string and bool
 * arguments, and the Get accessors coerce any argument type into the type the caller asks for.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace TelreLia.MediaNode.Osc;

/// <summary>
/// One OSC message: an address plus typed arguments. Value types follow the OSC
/// 1.0 spec (int32, float32, string, bool) because that's all the node acts on.
/// </summary>
public sealed class OscMessage
{
    public OscMessage(string address, params object[] arguments)
    {
        Address = address;
        // Copies the arguments into a mutable list; a call with no arguments gives an empty list.
        Arguments = arguments.ToList();
    }

    public string Address { get; }
    public List<object> Arguments { get; }

    /// <summary>
    /// Floats and doubles are truncated toward zero (2.9 gives 2, -2.9 gives -2); a missing index,
    /// an unparsable string or any other type gives 0.
    /// </summary>
    public int GetInt(int index = 0) =>
        Arguments.Count > index ? Arguments[index] switch
        {
            int i => i,
            float f => (int)f,
            double d => (int)d,
            string s when int.TryParse(s, out var n) => n,
            bool b => b ? 1 : 0,
            _ => 0
        } : 0;

    /// <summary>
    /// Strings are parsed with the invariant culture, so "0.5" reads as 0.5 on any locale; any
    /// other type gives 0.
    /// </summary>
    public float GetFloat(int index = 0) =>
        Arguments.Count > index ? Arguments[index] switch
        {
            float f => f,
            int i => i,
            double d => (float)d,
            string s when float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var f2) => f2,
            _ => 0f
        } : 0f;

    /// <summary>
    /// A null argument and a missing index both give the empty string, never null.
    /// </summary>
    public string GetString(int index = 0) => Arguments.Count > index
        ? Arguments[index]?.ToString() ?? "" : "";

    /// <summary>Accepts true/false, 1/0 and ints as truthy (1) / falsy (0).</summary>
    public bool GetBool(int index = 0) =>
        Arguments.Count <= index || Arguments[index] switch
        {
            bool b => b,
            int i => i != 0,
            float f => Math.Abs(f) > 0.0001f,
            string s when bool.TryParse(s, out var b) => b,
            string s => !(s == "0" || string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)
                          || string.Equals(s, "off", StringComparison.OrdinalIgnoreCase)),
            _ => true
        };

    /// <summary>
    /// The layout is address, type-tag string, then argument payloads in order; GetTypeTag and
    /// WriteArgument match on the same types, so tags and payloads stay aligned.
    /// </summary>
    public byte[] ToBytes()
    {
        using var ms = new MemoryStream();
        WriteString(ms, Address);
        // For example, arguments 1, 0.5f and true give ",ifT".
        var typeTags = "," + string.Concat(Arguments.Select(GetTypeTag));
        WriteString(ms, typeTags);
        foreach (var arg in Arguments)
            WriteArgument(ms, arg);
        return ms.ToArray();
    }

    public static OscMessage? Parse(ReadOnlySpan<byte> data)
    {
        try
        {
            int pos = 0;
            var address = ReadString(data, ref pos);
            // A message must begin with a slash-led address; anything else gives null.
            if (string.IsNullOrEmpty(address) || address[0] != '/')
                return null;

            var typeTags = ReadString(data, ref pos);
            // A message that ends right after its address is taken to have no arguments.
            if (string.IsNullOrEmpty(typeTags))
                typeTags = ",";
            else if (typeTags[0] != ',')
                return null;
            var args = new List<object>();
            foreach (var tag in typeTags.AsSpan(1))
            {
                // Unknown tags are skipped without consuming bytes; blob, int64, double and timetag
                // payloads are read, so the arguments after them stay in step.
                var arg = ReadArgument(data, ref pos, tag);
                if (arg != null)
                    args.Add(arg);
            }
            return new OscMessage(address, args.ToArray());
        }
        catch
        {
            // A read past the end of the buffer throws inside the helpers and becomes null here,
            // so a truncated packet is dropped instead of reaching the caller.
            return null;
        }
    }

    /// <summary>
    /// Parses a UDP packet: either a single OSC message or a bundle with nested
    /// elements, which are flattened into one list. Timetags are not honoured.
    /// </summary>
    internal static IReadOnlyList<OscMessage> ParsePacket(ReadOnlySpan<byte> data)
    {
        // A leading '#' marks a bundle; shorter input goes to Parse, which rejects it for lacking
        // a '/'.
        if (data.Length >= 8 && data[0] == (byte)'#')
            return ParseBundle(data);
        var single = Parse(data);
        return single != null ? new[] { single } : Array.Empty<OscMessage>();
    }

    private static IReadOnlyList<OscMessage> ParseBundle(ReadOnlySpan<byte> data)
    {
        int pos = 0;
        var tag = ReadString(data, ref pos);
        if (!string.Equals(tag, "#bundle", StringComparison.Ordinal))
            return Array.Empty<OscMessage>();
        pos += 8;                                   // 64-bit timetag

        var messages = new List<OscMessage>();
        while (pos + 4 <= data.Length)
        {
            var elementSize = ReadInt32(data, ref pos);
            // A non-positive or overrunning size ends the loop but keeps the messages already
            // parsed, so a damaged tail loses only its own elements.
            if (elementSize <= 0 || pos + elementSize > data.Length)
                break;

            var element = data.Slice(pos, elementSize);
            pos += elementSize;
            // An element can itself be a bundle, so nesting is handled by recursion through
            // ParsePacket.
            foreach (var nested in ParsePacket(element))
                messages.Add(nested);
        }
        return messages;
    }

    /// <summary>
    /// Any type other than int, float or bool is tagged as a string, to match how WriteArgument
    /// sends it.
    /// </summary>
    private static char GetTypeTag(object arg) => arg switch
    {
        int => 'i',
        float => 'f',
        string => 's',
        bool b => b ? 'T' : 'F',
        _ => 's'
    };

    private static void WriteString(MemoryStream ms, string s)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(s);
        ms.Write(bytes);
        ms.WriteByte(0);
        // "/a" is two bytes plus the NUL, three in all, so one padding byte follows; a total that
        // is already a multiple of four gets none.
        var padding = 4 - ((bytes.Length + 1) % 4);     // pad to 4-byte boundary
        if (padding < 4)
            for (int i = 0; i < padding; i++)
                ms.WriteByte(0);
    }

    private static void WriteArgument(MemoryStream ms, object arg)
    {
        // Bool arguments carry no payload, as their T/F tag holds the value; other types outside
        // int, float and string go out as their invariant text (null as ""), matching their 's' tag.
        switch (arg)
        {
            case int i:
                WriteInt32(ms, i);
                break;
            case float f:
                WriteFloat(ms, f);
                break;
            case bool:
                break;
            default:
                WriteString(ms, Convert.ToString(arg, CultureInfo.InvariantCulture) ?? "");
                break;
        }
    }

    private static void WriteInt32(MemoryStream ms, int value)
    {
        // OSC numbers are big-endian, so the bytes are reversed on little-endian hosts.
        var bytes = BitConverter.GetBytes(value);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes);
        ms.Write(bytes);
    }

    private static void WriteFloat(MemoryStream ms, float value)
    {
        var bytes = BitConverter.GetBytes(value);
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes);
        ms.Write(bytes);
    }

    private static string ReadString(ReadOnlySpan<byte> data, ref int pos)
    {
        var start = pos;
        while (pos < data.Length && data[pos] != 0)
            pos++;
        var str = System.Text.Encoding.UTF8.GetString(data.Slice(start, pos - start));
        pos++;                                       // NUL terminator
        // The outer modulo means an aligned position needs no padding; reading "/a\0\0" from 0
        // leaves pos at 4.
        var pad = (4 - (pos % 4)) % 4;               // 4-byte alignment
        pos += pad;
        return str;
    }

    /// <summary>
    /// T and F consume no bytes. 'h' and 't' both come back as a long, and 'd' as a double built
    /// from the same eight bytes.
    /// </summary>
    private static object? ReadArgument(ReadOnlySpan<byte> data, ref int pos, char tag) => tag switch
    {
        'i' => ReadInt32(data, ref pos),
        'f' => ReadFloat(data, ref pos),
        's' => ReadString(data, ref pos),
        'T' => true,
        'F' => false,
        'h' or 't' => ReadInt64(data, ref pos),
        'd' => BitConverter.Int64BitsToDouble(ReadInt64(data, ref pos)),
        'b' => ReadBlob(data, ref pos),
        _ => null
    };

    private static long ReadInt64(ReadOnlySpan<byte> data, ref int pos)
    {
        var value = BinaryPrimitives.ReadInt64BigEndian(data.Slice(pos, 8));
        pos += 8;
        return value;
    }

    /// <summary>An int32 size, the bytes, then padding to a 4-byte boundary.</summary>
    private static byte[] ReadBlob(ReadOnlySpan<byte> data, ref int pos)
    {
        var size = ReadInt32(data, ref pos);
        var blob = data.Slice(pos, size).ToArray();
        // Rounds the advance up to a multiple of four, so a 5-byte blob moves pos by 4 + 8.
        pos += (size + 3) & ~3;
        return blob;
    }

    private static int ReadInt32(ReadOnlySpan<byte> data, ref int pos)
    {
        // Slice throws when fewer than four bytes remain, and Parse turns that into null.
        var bytes = data.Slice(pos, 4).ToArray();
        pos += 4;
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes);
        return BitConverter.ToInt32(bytes, 0);
    }

    private static float ReadFloat(ReadOnlySpan<byte> data, ref int pos)
    {
        var bytes = data.Slice(pos, 4).ToArray();
        pos += 4;
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes);
        return BitConverter.ToSingle(bytes, 0);
    }
}
