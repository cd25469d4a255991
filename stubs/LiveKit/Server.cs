// Stand-in for the LiveKit server: rooms live in this process, keyed by the server URL and the room
// named in the join token, so a publisher and a subscriber in one process meet in one room. Media
// passes unchanged from each local track to the streams of every remote track bound to it.
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace LiveKit.Rtc;

/// <summary>The in-process server: every room, guarded by one lock.</summary>
internal static class LiveKitServer
{
    internal static readonly object Gate = new();
    private static readonly Dictionary<string, List<Room>> Rooms = new(StringComparer.Ordinal);
    private static long _nextSid;

    /// <summary>The members of the room on that server, created on first join.</summary>
    internal static List<Room> Members(string url, string room)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri) || uri.Scheme is not ("ws" or "wss" or "http" or "https"))
            throw new InvalidOperationException($"could not reach LiveKit server '{url}'");
        var key = $"{uri.Scheme}://{uri.Authority}{uri.AbsolutePath.TrimEnd('/')}".ToLowerInvariant() + "\n" + room;
        lock (Gate)
        {
            if (!Rooms.TryGetValue(key, out var members))
                Rooms[key] = members = new List<Room>();
            return members;
        }
    }

    internal static string NewSid(string prefix) => $"{prefix}_{Interlocked.Increment(ref _nextSid)}";

    /// <summary>
    /// Reads the room and identity from a join token: a JWT whose payload carries <c>sub</c>
    /// (identity) and <c>video.room</c>. The stand-in checks no signature.
    /// </summary>
    internal static (string Room, string Identity) ReadToken(string token)
    {
        var parts = (token ?? "").Split('.');
        try
        {
            var b64 = parts[1].Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
            var identity = doc.RootElement.GetProperty("sub").GetString();
            var room = doc.RootElement.GetProperty("video").GetProperty("room").GetString();
            if (!string.IsNullOrEmpty(identity) && !string.IsNullOrEmpty(room))
                return (room, identity);
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or FormatException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
        }
        throw new InvalidOperationException("invalid LiveKit token");
    }
}

/// <summary>Fans items written by one local track out to the streams reading its remote tracks.</summary>
internal sealed class Feed<T>
{
    private readonly List<(object Tag, Channel<T> Channel)> _readers = new();

    /// <summary>A new reader, tagged with the remote track it reads through.</summary>
    public Channel<T> Open(object tag, bool ended)
    {
        var ch = Channel.CreateBounded<T>(new BoundedChannelOptions(8) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        lock (_readers)
        {
            if (ended)
                ch.Writer.TryComplete();
            else
                _readers.Add((tag, ch));
        }
        return ch;
    }

    public void Write(T item)
    {
        lock (_readers)
            foreach (var r in _readers)
                r.Channel.Writer.TryWrite(item);
    }

    /// <summary>Ends every reader with that tag (a remote track), or the one channel given.</summary>
    public void Close(object tagOrChannel)
    {
        lock (_readers)
        {
            foreach (var r in _readers.Where(r => ReferenceEquals(r.Tag, tagOrChannel) || ReferenceEquals(r.Channel, tagOrChannel)).ToList())
            {
                r.Channel.Writer.TryComplete();
                _readers.Remove(r);
            }
        }
    }
}
