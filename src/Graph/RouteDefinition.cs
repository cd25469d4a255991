namespace TelreLia.MediaNode.Graph;

/// <summary>One router crosspoint: which inputs feed an output's video and audio.</summary>
public sealed class RouteDefinition
{
    private string _outputId = "";

    /// <summary>Output slot id. A JSON <c>null</c> reads as empty.</summary>
    public string OutputId { get => _outputId; set => _outputId = value ?? ""; }

    /// <summary>Input feeding the video leg; null when the leg is not routed.</summary>
    public string? VideoInputId { get; set; }

    /// <summary>Input feeding the audio leg; null when the leg is not routed.</summary>
    public string? AudioInputId { get; set; }
}
