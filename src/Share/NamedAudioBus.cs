using System.Collections.Concurrent;

namespace TelreLia.MediaNode.Share;

/// <summary>
/// In-process NamedAudioBus: for NamedBus *audio* inputs, the producing app
/// publishes the freshest audio frame per named source, and readers take the
/// latest one published under that name.
/// </summary>
public static class NamedAudioBus
{
    /// <summary>
    /// Ordinal keys: "Mic" and "mic" are distinct audio sources.
    /// </summary>
    private static readonly ConcurrentDictionary<string, AudioFrame> Frames =
        new(StringComparer.Ordinal);

    /// <summary>Publish a frame under a name (freshest wins).</summary>
    public static void Publish(string name, AudioFrame frame)
    {
        // Rejects null, empty or whitespace names before storing.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        // Replaces the previous frame outright; a slow reader skips frames rather than lagging
        // behind.
        Frames[name] = frame;
    }

    /// <summary>Try to read the freshest frame for a name. False = nothing published.</summary>
    public static bool TryGet(string name, out AudioFrame? frame)
    {
        // A hit returns the stored frame itself, so a reader sees exactly what the last Publish
        // stored under this name.
        if (Frames.TryGetValue(name, out var f)) { frame = f; return true; }
        frame = null;
        return false;
    }

    /// <summary>Remove a name from the bus.</summary>
    public static void Remove(string name) => Frames.TryRemove(name, out _);

    /// <summary>
    /// True when the Audio Input device designates the in-process bus: empty,
    /// "loopback" or "in-process".
    /// </summary>
    public static bool IsInProcessDevice(string? device) =>
        string.IsNullOrWhiteSpace(device)
        || device.Equals("loopback", StringComparison.OrdinalIgnoreCase)
        || device.Equals("in-process", StringComparison.OrdinalIgnoreCase);
}
