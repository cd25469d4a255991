namespace TelreLia.MediaNode.Cast;

/// <summary>Google Cast application IDs the bridge can launch.</summary>
public static class CastApps
{
    /// <summary>The generic media receiver.</summary>
    public const string DefaultMediaReceiver = "CC1AD845";
}
