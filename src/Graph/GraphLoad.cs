namespace TelreLia.MediaNode.Graph;

/// <summary>Tick timings of the graph and of each slot, as /v1/health/resources reports them.</summary>
public sealed class GraphLoadSnapshot
{
    /// <summary>Duration of the most recent tick in ms.</summary>
    public double LastTickMs { get; init; }

    /// <summary>Smoothed tick duration in ms.</summary>
    public double EwmaTickMs { get; init; }

    public IReadOnlyList<SlotLoad> Slots { get; init; } = Array.Empty<SlotLoad>();
}

/// <summary>Smoothed tick work of one source or sink.</summary>
public sealed class SlotLoad
{
    public string Id { get; init; } = "";

    /// <summary><c>source</c> or <c>sink</c>.</summary>
    public string Role { get; init; } = "";

    public string? Kind { get; init; }
    public double EwmaMs { get; init; }

    /// <summary>Smoothed work as a share of the tick interval.</summary>
    public double CpuPercent { get; init; }
}
