namespace TelreLia.VideoSource;

/// <summary>
/// Effective DRM strip settings. A record, so the overlay can tell by value whether they changed.
/// </summary>
public sealed record DrmSettings
{
    /// <summary>The one source id the strip applies to; empty means network (rtsp-/hls-) sources.</summary>
    public string? SourceList { get; init; }

    /// <summary>Size factor of the strip; zero or less draws no strip.</summary>
    public float Scale { get; init; }
}
