using TelreLia.VideoSource;

namespace TelreLia.MediaNode.Render;

/// <summary>
/// Composites the configured DRM strip onto each outgoing video frame on
/// this node only — receivers see the overlay, the server doesn't. Caches
/// one <see cref="DrmStripImageLayer"/> keyed by the strip's settings so
/// the strip is re-rendered to RGBA bytes only when its content (provider,
/// theme, resolution, scale, ticker text) actually changes, not on every
/// frame; the per-frame cost is a single "is this layer still current"
/// compare plus the IMF compose itself.
///
/// Deployment caveat: this draws onto the node's OUTGOING frame copy only.
/// In LiveKit mode that is a dedicated copy owned end-to-end solely by
/// this node (see <see cref="SourceRenderer.CaptureFromFrame"/>'s
/// clone-before-hand-off). In embedded/co-located mode the producing
/// source hands off the very same RGBA buffer it still holds, so
/// drawing in place would also stamp the server's own local receiver
/// canvases — this renderer therefore refuses to run when the source is
/// <see cref="SourceOrigin.Embedded"/> (<see cref="NeedsOutgoingOverlay"/>);
/// see the Sink stage note in <see cref="Engine.Pipeline.LocalPipelineRuntime.CreateVideoStage"/>.
/// </summary>
public sealed class DrmOverlayRenderer {
    /// <summary>
    /// Null means no strip is drawn at all; it is replaced only through ApplySettings or Close, and
    /// always under _lock.
    /// </summary>
    private DrmSettings? _settings;
    /// <summary>
    /// Cached strip, built lazily on the first applicable frame and dropped whenever the settings
    /// change, so it always matches _settings.
    /// </summary>
    private DrmStripImageLayer? _layer;

    public bool HasLayer {
        get { lock (_lock) { return _layer != null; } }
    }

    /// <summary>
    /// Whether <paramref name="source"/>'s frames need the per-frame
    /// overlay at all — the gate the engine's Sink stage checks right
    /// before <see cref="ApplyInPlace"/> runs, so co-located frames
    /// (<see cref="SourceOrigin.Embedded"/>: capture arguably shouldn't
    /// draw the new black-box DRM stage at all) never mutate shared
    /// server buffers, and a node whose DRM settings stopped applying
    /// anyway doesn't keep pulling frames for this renderer.
    /// <see cref="SourceOrigin.LiveKit"/>/<see cref="SourceOrigin.Unknown"/>
    /// remain outgoing, so the overlay still applies to those.
    /// </summary>
    public bool NeedsOutgoingOverlay(string sourceId, SourceOrigin source) {
        // Checked before taking the lock because embedded frames never get the overlay, whatever
        // settings are loaded.
        if (source == SourceOrigin.Embedded) return false;
        lock (_lock) {
            return _settings != null && IsApplicableSource(sourceId, _settings);
        }
    }

    /// <summary>
    /// Draws the strip over <paramref name="frame"/>'s RGBA bytes in place
    /// when the active (effective) DRM settings apply to this source —
    /// either because the settings' SourceList points at this source or
    /// because the source is a network (RTSP/HLS) source. A no-op
    /// otherwise (no settings resolved, list excludes this source, or the
    /// strip resolves to zero height/width for tiny canvases — same skip
    /// rule the server's old per-frame overlay used).
    /// </summary>
    public void ApplyInPlace(string sourceId, SourceOrigin source, BaseVideoFrame frame) {
        lock (_lock) {
            // Both the settings check and the compose stay under one lock, so a concurrent
            // ApplySettings cannot close the layer while it is being drawn.
            if (_settings == null || !IsApplicableSource(sourceId, _settings)) return;
            // The width of the first applicable frame fixes the logo size; later frames of other
            // widths reuse the same layer until the settings change.
            EnsureLayerLocked(_settings, frame.Width);
            _layer?.Compose(frame, translateX: 0, translateY: 0);
        }
    }

    /// <summary>
    /// Swaps in themselves new DRM settings — called from the node's
    /// <see cref="NodeRenderCore"/> (via <see cref="RenderManager.ReconfigureDrm"/>)
    /// whenever the server's reported effective settings version changes,
    /// so the node draws (or stops drawing) the strip itself, entirely
    /// independent of the server's own DRM renderer. The previous
    /// layer's texture is closed only if the settings actually changed.
    /// </summary>
    public void ApplySettings(DrmSettings? settings) {
        lock (_lock) {
            // Uses DrmSettings' own Equals, and two nulls count as equal, so re-sending identical
            // settings keeps the cached layer instead of rebuilding it.
            if (Equals(_settings, settings)) return;
            // Close the old layer before dropping the reference so its texture is released and not
            // just left to the collector.
            _layer?.Close();
            _layer = null;
            _settings = settings;
        }
    }

    public void Close() {
        lock (_lock) {
            _layer?.Close();
            _layer = null;
            _settings = null;
        }
    }

    private static bool IsApplicableSource(string sourceId, DrmSettings settings) {
        // A null or whitespace-only SourceList falls through to the network-source default below.
        var sourceList = (settings.SourceList ?? "").Trim();
        if (sourceList.Length > 0) {
            // The whole trimmed value is matched as one id, ordinally and case-sensitively, so
            // "Cam1" does not match "cam1".
            return string.Equals(sourceList, sourceId, StringComparison.Ordinal);
        }
        return IsNetworkSource(sourceId);
    }

    // Keep this list in lock-step with the server-side mirror (still
    // present for the server's own live Drm-{instanceId} renderer /
    // announcement path) — adding a network source type there without
    // updating this list would silently make the default no-SourceList
    // DRM render skip it.
    private static bool IsNetworkSource(string sourceId) =>
        sourceId.StartsWith("rtsp-", StringComparison.OrdinalIgnoreCase)
        || sourceId.StartsWith("hls-", StringComparison.OrdinalIgnoreCase);

    private void EnsureLayerLocked(DrmSettings settings, int width) {
        // Already built for these settings; a settings change nulls _layer, and that forces the
        // rebuild.
        if (_layer != null) return;
        var scale = Math.Max(0f, settings.Scale);
        // A zero or negative Scale means no strip, and _layer stays null, so each frame tries this
        // again cheaply and bails out here.
        if (scale <= 0f) return;
        // The logo is width/25, rounded to the nearest ten and held to 50..150. For example, 1920
        // gives 76.8, then 80; 640 gives 25.6, then 30, clamped to 50; 4096 gives 163.8, then 160,
        // clamped to 150. Math.Round rounds halves to even, so 2125 gives 85, then 8.5, which
        // rounds to 8 and gives 80, not 90.
        var logoSize = Math.Clamp(Math.Round(width / 25.0 / 10.0) * 10.0, 50.0, 150.0);
        // Passes the clamped scale on, so the layer never sees a negative value.
        var layer = DrmStripImageLayer.Create(settings with { Scale = scale }, logoSize);
        // An empty strip is not cached, so the next frame builds it again rather than composing
        // nothing.
        if (layer.Width <= 0 || layer.Height <= 0) return;
        _layer = layer;
    }

    private readonly object _lock = new();
}
