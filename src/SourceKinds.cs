namespace TelreLia.MediaNode;

/// <summary>Well-known input source <c>kind</c> strings used across the graph and directory.</summary>
public static class SourceKinds
{
    public const string TestPattern = "test-pattern"; // built-in diagnostic
    public const string TestTone = "test-tone";       // built-in diagnostic
    public const string Browser = "browser";          // headless browser capture
    public const string EvlavelInteractive = "evlavel-interactive"; // interactive browser capture via ShowServer
    public const string Ndi = "ndi";                  // received NDI stream
    public const string Syphon = "syphon";            // macOS Syphon texture input
    public const string Spout = "spout";              // Windows Spout texture input
    public const string Ffmpeg = "ffmpeg";            // media decoded via ffmpeg
    public const string Srt = "srt";                  // SRT stream via ffmpeg
    public const string Rtsp = "rtsp";                // RTSP stream via ffmpeg
    public const string Rtmp = "rtmp";                // RTMP stream via ffmpeg
    public const string LocalAudio = "local-audio";   // local audio device capture
    public const string Aes67 = "aes67";              // AES67 audio
    public const string WebRtc = "webrtc";            // WebRTC ingest (via ShowServer)
    public const string AirPlay = "airplay";          // AirPlay receiver
    public const string Cast = "cast";                // Google Cast receiver
    public const string Chromecast = "chromecast";    // legacy alias

    public static bool IsBrowserCapture(string kind)
    {
        // Matching ignores case and surrounding whitespace, and null is treated as an empty
        // string.
        var k = (kind ?? "").Trim().ToLowerInvariant();
        return k is Browser or EvlavelInteractive;
    }

    public static bool IsCast(string kind)
    {
        var k = (kind ?? "").Trim().ToLowerInvariant();
        // The legacy "chromecast" kind is routed the same way as "cast".
        return k is Cast or Chromecast;
    }
}
