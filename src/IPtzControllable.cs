namespace TelreLia.MediaNode;

/// <summary>
/// Optional capability for a source that can be steered (PTZ camera): pan/tilt/zoom.
/// </summary>
public interface IPtzControllable
{
    /// <summary>True once this source is ready to accept PTZ commands.</summary>
    bool PtzSupported { get; }

    /// <summary>
    /// Steers the camera. Returns false if PTZ isn't supported.
    /// </summary>
    bool TryPanTilt(float pan, float tilt, bool speed);
    /// <summary>
    /// Zoom counterpart of TryPanTilt; speed is a flag here too, not a rate.
    /// </summary>
    bool TryZoom(float zoom, bool speed);
}
