namespace TelreLia.MediaNode.Graph;

/// <summary>
/// Crosspoint router: for each output id, the input ids feeding its video and its audio.
/// Ids are arbitrary strings (WebRTC outputs are named <c>webrtc-…</c>), so the slot counts are
/// only the grid shape shown to operators and never limit which ids can be routed.
/// Not thread-safe: <see cref="MediaGraph"/> calls it under its own lock.
/// </summary>
public sealed class AvRouter
{
    private readonly Dictionary<string, (string? Video, string? Audio)> _routes = new(StringComparer.Ordinal);

    public AvRouter(int inputSlots, int outputSlots)
    {
        Resize(inputSlots, outputSlots);
    }

    public int InputSlotCount { get; private set; }

    public int OutputSlotCount { get; private set; }

    /// <summary>Sets the grid shape; routes are kept, whatever their ids.</summary>
    public void Resize(int inputs, int outputs)
    {
        InputSlotCount = Math.Max(1, inputs);
        OutputSlotCount = Math.Max(1, outputs);
    }

    /// <summary>Drops every route; the grid shape stays.</summary>
    public void Clear() => _routes.Clear();

    /// <summary>
    /// Replaces both legs of an output's route. A blank leg is unrouted; an output with neither
    /// leg has no route left.
    /// </summary>
    public void SetRoute(string outputId, string? videoInputId, string? audioInputId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(outputId);
        var video = Normalize(videoInputId);
        var audio = Normalize(audioInputId);
        if (video is null && audio is null)
            _routes.Remove(outputId);
        else
            _routes[outputId] = (video, audio);
    }

    /// <summary>Input feeding the output's video, or null when none.</summary>
    public string? GetVideoSource(string outputId) =>
        _routes.TryGetValue(outputId, out var r) ? r.Video : null;

    /// <summary>Input feeding the output's audio, or null when none.</summary>
    public string? GetAudioSource(string outputId) =>
        _routes.TryGetValue(outputId, out var r) ? r.Audio : null;

    /// <summary>Unroutes every leg fed by <paramref name="inputId"/>.</summary>
    public void RemoveInput(string inputId)
    {
        foreach (var (output, r) in _routes.ToList())
        {
            if (r.Video != inputId && r.Audio != inputId)
                continue;
            SetRoute(output, r.Video == inputId ? null : r.Video, r.Audio == inputId ? null : r.Audio);
        }
    }

    /// <summary>Drops the route of <paramref name="outputId"/>.</summary>
    public void RemoveOutput(string outputId) => _routes.Remove(outputId);

    /// <summary>Copies of every route, ordered by output id.</summary>
    public IReadOnlyList<RouteDefinition> Snapshot() =>
        _routes
            .OrderBy(kv => kv.Key, StringComparer.Ordinal)
            .Select(kv => new RouteDefinition
            {
                OutputId = kv.Key,
                VideoInputId = kv.Value.Video,
                AudioInputId = kv.Value.Audio,
            })
            .ToList();

    private static string? Normalize(string? id) => string.IsNullOrWhiteSpace(id) ? null : id;
}
