namespace TelreLia.MediaNode;

/// <summary>
/// Canonical sink kind values.
/// Each identifies one output technology the engine can drive.
/// </summary>
public static class SinkKinds
{
    /// <summary>
    /// Each value is what IMediaSink.Kind holds for that output technology.
    /// </summary>
    public const string Ndi = "ndi";
    public const string Omt = "omt";
    public const string Inspect = "inspect";
    public const string Syphon = "syphon";
    public const string Spout = "spout";
    public const string Ffmpeg = "ffmpeg";
    public const string Srt = "srt";
    public const string Rtsp = "rtsp";
    public const string Rtmp = "rtmp";
    public const string LocalAudio = "local-audio";
    public const string Aes67 = "aes67";
    public const string WebRtc = "webrtc";
    /// <summary>AirPlay video receivers.</summary>
    public const string AirPlay = "airplay";
    /// <summary>Google Cast receivers.</summary>
    public const string Cast = "cast";
    /// <summary>
    /// Separate from Cast: kinds are compared as exact strings, so "cast" and "chromecast" count as
    /// different kinds.
    /// </summary>
    public const string Chromecast = "chromecast";
}
