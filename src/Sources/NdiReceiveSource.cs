/*
 * Wraps an NDI frame receiver as a media source that keeps only the latest video and audio frame
 * it has received. Receiver callbacks convert incoming frames and store them under a lock. Readers
 * take the stored frame without consuming it, so the same frame can be read many times. Until
 * OpenAsync succeeds, and after a failed open or disposal, receiver-backed calls do nothing or
 * return false.
 */
using TelreLia.Io.Media.Ingest;
using TelreLia.Io.Media.Senders;
using TelreLia.MediaNode.Graph;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace TelreLia.MediaNode.Sources;

/// <summary>Production receive endpoint over the shared <see cref="NdiFrameReceiver"/>.</summary>
public sealed class NdiReceiveSource : IMediaSource, IPtzControllable, IProgramLoadHint, IAsyncDisposable
{
    private readonly NdiBinaryProvider _provider;
    private readonly NdiDiscovery _discovery;
    private readonly ILogger _logger;
    private NdiFrameReceiver? _recv;
    private VideoFrame? _video;
    private AudioFrame? _audio;
    /// <summary>
    /// Set once by disposal. Callbacks and reads check it under the lock, so frames that arrive
    /// during teardown are dropped.
    /// </summary>
    private bool _stopped;
    private readonly object _gate = new();

    public NdiReceiveSource(SourceDefinition def, NdiBinaryProvider provider, NdiDiscovery discovery, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        // The names fall back in a chain: with only Id "cam1" set, Label and SourceName both
        // become "cam1".
        SourceName = string.IsNullOrWhiteSpace(def.Name) ? Label : def.Name;
        _provider = provider;
        _discovery = discovery;
        _logger = logger ?? NullLogger.Instance;
    }

    public string Id { get; }
    public string Kind => "ndi";
    public string Label { get; }
    public string SourceName { get; }
    public bool HasVideo { get { lock (_gate) return _video is not null; } }
    public bool HasAudio { get { lock (_gate) return _audio is not null; } }
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }
    public bool PtzSupported => _recv?.IsPtzSupported == true;
    public NdiRecvStats SnapshotRecvStats() => _recv?.SnapshotStats() ?? new NdiRecvStats();

    public async Task OpenAsync(CancellationToken ct = default)
    {
        try
        {
            _recv = new NdiFrameReceiver(_provider, _discovery, SourceName, _logger);
            _recv.VideoReceived += OnVideo;
            _recv.AudioReceived += OnAudio;
            _recv.Faulted += OnFaulted;
            await _recv.StartAsync(ct).ConfigureAwait(false);
            IsOpen = true; Error = null;
        }
        catch (Exception e)
        {
            // Failures are not rethrown. The source stays usable but reports IsOpen false with the
            // message in Error, and the half-built receiver is disposed and cleared.
            Error = e.Message; IsOpen = false;
            _logger.LogWarning(e, "NDI receive '{Id}' degraded", Id);
            if (_recv is not null) { await _recv.DisposeAsync().ConfigureAwait(false); _recv = null; }
        }
    }

    /// <summary>
    /// Only the video flag is used: when video is not wanted on program, the receiver is switched
    /// to preview-only. The audio flag has no effect here.
    /// </summary>
    public void SetProgramDemand(bool video, bool audio) => _recv?.SetPreviewOnly(!video);
    public bool TryPanTilt(float pan, float tilt, bool speed) => _recv?.TryPtzPanTilt(pan, tilt, speed) == true;
    public bool TryZoom(float zoom, bool speed) => _recv?.TryPtzZoom(zoom, speed) == true;

    public bool TryGetVideo(out VideoFrame? frame) { lock (_gate) { frame = _stopped ? null : _video; return frame is not null; } }
    public bool TryGetAudio(out AudioFrame? frame) { lock (_gate) { frame = _stopped ? null : _audio; return frame is not null; } }

    public async ValueTask DisposeAsync()
    {
        // Marking the source stopped and clearing the frames first means readers see nothing and
        // late callbacks return early. The handlers are then detached before the receiver is
        // disposed.
        lock (_gate) { _stopped = true; IsOpen = false; _video = null; _audio = null; }
        if (_recv is not null)
        {
            _recv.VideoReceived -= OnVideo;
            _recv.AudioReceived -= OnAudio;
            _recv.Faulted -= OnFaulted;
            await _recv.DisposeAsync().ConfigureAwait(false);
            _recv = null;
        }
    }

    private void OnFaulted(string msg) => Error = msg;
    private void OnVideo(IngestVideoFrame f)
    {
        // The frame is built outside the lock and stamped with the local arrival time, not a
        // source timestamp. Storing a video frame also clears any earlier Error.
        var v = new VideoFrame { Bgra = f.Bgra, Width = f.Width, Height = f.Height, TimestampUtc = DateTime.UtcNow };
        lock (_gate) { if (_stopped) return; _video = v; Error = null; }
    }
    private void OnAudio(IngestAudioFrame f)
    {
        // PCM16 samples are converted to interleaved floats. Channels is raised to at least 1, so
        // a zero channel count is reported as 1.
        var a = new AudioFrame { Interleaved = PcmConvert.FromPcm16(f.Pcm16, f.Channels, f.SampleCount), Channels = Math.Max(1, f.Channels), SampleRate = f.SampleRate, TimestampUtc = DateTime.UtcNow };
        lock (_gate) { if (_stopped) return; _audio = a; }
    }
}
