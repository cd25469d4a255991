using System.Collections.Concurrent;

namespace TelreLia.MediaNode.Share;

/// <summary>
/// In-process NamedVideoBus: the app publishes the freshest composed frame per
/// named source, and readers take the latest one published under that name.
/// Within one engine process it is a lock-free freshest-frame-wins mailbox.
/// </summary>
public static class NamedVideoBus
{
    /// <summary>
    /// Keys compare ordinally, so names differing only in case or culture-equivalent form are
    /// separate sources.
    /// </summary>
    private static readonly ConcurrentDictionary<string, VideoFrame> Frames =
        new(StringComparer.Ordinal);

    /// <summary>Publish a frame under a name (freshest wins).</summary>
    public static void Publish(string name, VideoFrame frame)
    {
        // Null, empty or whitespace names throw here; TryGet and Remove do not check their name.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Indexer set overwrites any earlier frame under the name, so readers only ever see the
        // latest; older frames are dropped, not queued.
        Frames[name] = frame;
    }

    /// <summary>Try to read the freshest frame for a name. False = nothing published.</summary>
    public static bool TryGet(string name, out VideoFrame? frame)
    {
        if (Frames.TryGetValue(name, out var f)) { frame = f; return true; }
        frame = null;
        return false;
    }

    /// <summary>Remove a name from the bus.</summary>
    public static void Remove(string name) => Frames.TryRemove(name, out _);

    /// <summary>All currently published names (diagnostics).</summary>
    public static IReadOnlyList<string> ListNames() => Frames.Keys.ToList();
}
