namespace TelreLia.MediaNode.Graph;

/// <summary>
/// Wire form of one output slot, as read from a graph file, the HTTP API or gRPC. The graph keeps
/// and edits these in place, so every member is settable.
/// </summary>
public sealed class SinkDefinition
{
    /// <summary>
    /// Longest output delay. Delayed frames are held in memory, so the bound keeps a typo from
    /// queueing minutes of video.
    /// </summary>
    public const int MaxDelayMs = 10_000;

    private string _id = "";
    private string _kind = "";

    /// <summary>Slot id, e.g. <c>out-0</c>. A JSON <c>null</c> reads as empty.</summary>
    public string Id { get => _id; set => _id = value ?? ""; }

    /// <summary>Sink kind (see <see cref="SinkKinds"/>). A JSON <c>null</c> reads as empty.</summary>
    public string Kind { get => _kind; set => _kind = value ?? ""; }

    public string? Label { get; set; }
    public string? Name { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int Fps { get; set; }
    public string? Url { get; set; }
    public string? DeviceName { get; set; }
    public string? MulticastAddress { get; set; }
    public int Port { get; set; }
    public int Channels { get; set; }
    public int SampleRate { get; set; }
    public bool Listen { get; set; }

    /// <summary>Publish a separate alpha mask track beside the fill.</summary>
    public bool Keyed { get; set; }

    public string? DisplayName { get; set; }

    /// <summary>Participant identity of a WebRTC publish, carried across reopens.</summary>
    public string? Identity { get; set; }

    /// <summary>Unset leaves the choice to the receiving side.</summary>
    public bool? AutoNdi { get; set; }

    /// <summary>Video delay in ms, held within 0..<see cref="MaxDelayMs"/>.</summary>
    public int VideoDelayMs { get; set; }

    /// <summary>Audio delay in ms, held within 0..<see cref="MaxDelayMs"/>.</summary>
    public int AudioDelayMs { get; set; }

    /// <summary>
    /// Disabled slots are kept as definitions but not opened. A definition that does not say is
    /// enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// Holds a delay within 0..<see cref="MaxDelayMs"/>; a negative value means no delay.
    /// </summary>
    public static int ClampDelayMs(int ms) => Math.Clamp(ms, 0, MaxDelayMs);
}
