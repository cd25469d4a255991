namespace TelreLia.VideoSource;

/// <summary>Where a source's frames come from; Embedded frames share the producer's buffer.</summary>
public enum SourceOrigin
{
    Unknown,
    Embedded,
    LiveKit,
}
