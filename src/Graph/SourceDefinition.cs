namespace TelreLia.MediaNode.Graph;

/// <summary>
/// Wire form of one input slot, as read from a graph file, the HTTP API or gRPC. The graph keeps
/// and edits these in place, so every member is settable. Each kind reads only the members it
/// needs; the rest stay at their defaults.
/// </summary>
public sealed class SourceDefinition
{
    private string _id = "";
    private string _kind = "";

    /// <summary>Slot id, e.g. <c>in-0</c>. A JSON <c>null</c> reads as empty.</summary>
    public string Id { get => _id; set => _id = value ?? ""; }

    /// <summary>Source kind (see <see cref="SourceKinds"/>). A JSON <c>null</c> reads as empty.</summary>
    public string Kind { get => _kind; set => _kind = value ?? ""; }

    public string? Label { get; set; }

    /// <summary>Name stamped into test-pattern frames and tones; the slot id when unset.</summary>
    public string? GeneratorId { get; set; }

    public int Width { get; set; }
    public int Height { get; set; }
    public int Fps { get; set; }

    /// <summary>Test-pattern kind: smpte-bars (default), color-bars or frame-counter.</summary>
    public string? PatternKind { get; set; }

    public float FrequencyHz { get; set; }

    /// <summary>Shared-memory ring a browser host writes into.</summary>
    public string? RingPath { get; set; }

    public string? Url { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? Name { get; set; }
    public string? DeviceName { get; set; }
    public string? MulticastAddress { get; set; }
    public int Port { get; set; }
    public int Channels { get; set; }
    public int SampleRate { get; set; }

    /// <summary>Listen for an incoming stream instead of calling out.</summary>
    public bool Listen { get; set; }

    /// <summary>
    /// Scale received video to the slot size keeping its aspect ratio. On by default, as gRPC
    /// treats an absent value.
    /// </summary>
    public bool ScaleVideo { get; set; } = true;

    public string? RoomName { get; set; }
    public string? RtcUrl { get; set; }
    public string? RtcToken { get; set; }
    public string? ShowServerSourceId { get; set; }
    public string? Identity { get; set; }
    public string? InteractiveId { get; set; }
    public string? SurfaceId { get; set; }

    /// <summary>
    /// Disabled slots are kept as definitions but not opened. A definition that does not say is
    /// enabled.
    /// </summary>
    public bool Enabled { get; set; } = true;
}
