namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Receive statistics of one NDI receiver, as the NDI runtime counts them; served as JSON by
/// /v1/status and /v1/sources/{id}/recv-stats. All zero while no receiver exists.
/// </summary>
public sealed class NdiRecvStats
{
    public long VideoFramesTotal { get; init; }
    public long VideoFramesDropped { get; init; }
    public long AudioFramesTotal { get; init; }
    public long AudioFramesDropped { get; init; }

    /// <summary>Frames waiting in the receiver's queue when the snapshot was taken.</summary>
    public int VideoQueue { get; init; }
    public int AudioQueue { get; init; }

    /// <summary>Connections the receiver holds to its source; zero while not connected.</summary>
    public int Connections { get; init; }
}
