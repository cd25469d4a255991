/*
 * Drives one NDI receive session on a dedicated capture thread: it resolves the name through
 * discovery, creates a runtime receiver, and pulls one frame at a time. Each frame is converted to
 * packed BGRA video or interleaved 16-bit audio before the matching event is raised. The receiver
 * handle is shared between that thread and the stats and PTZ callers under a lock, and those
 * callers get zeros or false while no receiver exists. StartAsync must run first, and DisposeAsync
 * stops and joins the thread before destroying the receiver.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using TelreLia.Io.Media.Senders;

namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Receives one NDI source by name: BGRA video and 16-bit audio as events, receive statistics and
/// PTZ. A capture thread owns the runtime's receiver: it resolves the name through discovery,
/// creates the receiver, and recreates it when the preview-only flag changes, because the NDI
/// bandwidth can only be chosen at creation.
/// </summary>
public sealed unsafe class NdiFrameReceiver : IAsyncDisposable
{
    /// <summary>How long the source may stay unresolved, unconnected or silent before Faulted.</summary>
    private static readonly TimeSpan FaultAfter = TimeSpan.FromSeconds(5);

    private readonly NdiBinaryProvider _provider;
    private readonly NdiDiscovery _discovery;
    private readonly string _sourceName;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private readonly CancellationTokenSource _stop = new();
    private NdiLib? _lib;
    /// <summary>
    /// Receiver handle, 0 when none exists. The capture thread replaces it under _gate, and the
    /// stats and PTZ methods only use it under that gate.
    /// </summary>
    private nint _recv;
    /// <summary>
    /// Bandwidth flag the current receiver was created with, compared with _previewOnly on every
    /// loop pass.
    /// </summary>
    private bool _recvPreview;
    /// <summary>
    /// Volatile because the graph tick writes it while the capture thread reads it.
    /// </summary>
    private volatile bool _previewOnly;
    private Thread? _thread;

    public NdiFrameReceiver(NdiBinaryProvider provider, NdiDiscovery discovery, string sourceName, ILogger logger)
    {
        _provider = provider;
        _discovery = discovery;
        _sourceName = sourceName;
        _logger = logger;
    }

    public event Action<IngestVideoFrame>? VideoReceived;
    public event Action<IngestAudioFrame>? AudioReceived;
    public event Action<string>? Faulted;

    public bool IsPtzSupported
    {
        // Reads false before the first receiver is created and after disposal.
        get { lock (_gate) return _recv != 0 && _lib!.RecvPtzIsSupported(_recv) != 0; }
    }

    /// <summary>Loads the runtime (throwing when it is missing) and starts the capture thread.</summary>
    public Task StartAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(_sourceName))
            throw new ArgumentException("An NDI source name is required.");
        // Loading here rather than on the thread makes a missing runtime throw to the StartAsync
        // caller instead of surfacing as a fault.
        _lib = NdiLib.Load(_provider);
        _thread = new Thread(Run) { IsBackground = true, Name = $"ndi-recv {_sourceName}" };
        _thread.Start();
        return Task.CompletedTask;
    }

    public NdiRecvStats SnapshotStats()
    {
        lock (_gate)
        {
            // Before a receiver exists the stats are all default zeros.
            if (_recv == 0)
                return new NdiRecvStats();
            NdiLib.RecvPerformance total, dropped;
            NdiLib.RecvQueue queue;
            _lib!.RecvGetPerformance(_recv, &total, &dropped);
            _lib.RecvGetQueue(_recv, &queue);
            return new NdiRecvStats
            {
                VideoFramesTotal = total.VideoFrames,
                VideoFramesDropped = dropped.VideoFrames,
                AudioFramesTotal = total.AudioFrames,
                AudioFramesDropped = dropped.AudioFrames,
                VideoQueue = queue.VideoFrames,
                AudioQueue = queue.AudioFrames,
                Connections = _lib.RecvGetNoConnections(_recv),
            };
        }
    }

    /// <summary>
    /// Called on every graph tick, so it only stores the flag; the capture thread recreates the
    /// receiver when the flag differs from the one it was created with.
    /// </summary>
    public void SetPreviewOnly(bool previewOnly) => _previewOnly = previewOnly;

    public bool TryPtzPanTilt(float pan, float tilt, bool speed)
    {
        lock (_gate)
        {
            if (_recv == 0)
                return false;
            // The speed flag picks the speed call over the position call; a nonzero runtime result
            // counts as success.
            return (speed ? _lib!.RecvPtzPanTiltSpeed(_recv, pan, tilt) : _lib!.RecvPtzPanTilt(_recv, pan, tilt)) != 0;
        }
    }

    public bool TryPtzZoom(float zoom, bool speed)
    {
        lock (_gate)
        {
            if (_recv == 0)
                return false;
            return (speed ? _lib!.RecvPtzZoomSpeed(_recv, zoom) : _lib!.RecvPtzZoom(_recv, zoom)) != 0;
        }
    }

    private void Run()
    {
        // Starting the clock at thread start means the first fault comes only after FaultAfter
        // without a resolved name or a frame.
        var lastGood = DateTime.UtcNow;
        var faulted = false;
        string? fullName = null;
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // Once resolved, the full name is kept for the thread's life; each try is bounded
                // to one second by Resolve.
                fullName ??= _discovery.Resolve(_sourceName, TimeSpan.FromSeconds(1));
                if (fullName is null)
                {
                    // The faulted latch raises Faulted once per bad stretch; only a successful
                    // capture clears it.
                    if (!faulted && DateTime.UtcNow - lastGood > FaultAfter)
                    {
                        faulted = true;
                        Faulted?.Invoke($"NDI source '{_sourceName}' not found");
                    }

                    continue;
                }

                if (_recv == 0 || _recvPreview != _previewOnly)
                    Recreate(fullName);
                // Capture blocks up to 100 ms, so during silence the five-second check is
                // re-evaluated about ten times a second.
                if (Capture())
                {
                    lastGood = DateTime.UtcNow;
                    faulted = false;
                }
                else if (!faulted && DateTime.UtcNow - lastGood > FaultAfter)
                {
                    faulted = true;
                    Faulted?.Invoke($"No frames from NDI source '{fullName}' for {FaultAfter.TotalSeconds:0} s");
                }
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "NDI receive '{Name}' failed", _sourceName);
                if (!faulted)
                {
                    faulted = true;
                    Faulted?.Invoke(e.Message);
                }

                // Waits 500 ms, or less if stop is signalled, so a repeating error does not spin
                // the thread.
                _stop.Token.WaitHandle.WaitOne(500);
            }
        }
    }

    private void Recreate(string fullName)
    {
        // Read once so the chosen bandwidth and the stored _recvPreview always agree, even if
        // SetPreviewOnly changes the flag meanwhile.
        var preview = _previewOnly;
        // Unmanaged UTF-8 copy that must outlive RecvCreateV3; the finally frees it.
        var name = NdiLib.Utf8(fullName);
        try
        {
            var create = new NdiLib.RecvCreate
            {
                SourceToConnectTo = new NdiLib.Source { NdiName = name },
                ColorFormat = NdiLib.ColorBgrxBgra,
                Bandwidth = preview ? NdiLib.BandwidthLowest : NdiLib.BandwidthHighest,
            };
            // The new receiver is created before the old one is destroyed. On failure the old one
            // and its flag stay, so the next pass retries.
            var created = _lib!.RecvCreateV3(&create);
            if (created == 0)
                throw new InvalidOperationException($"The NDI runtime could not create a receiver for '{fullName}'.");
            // Between the destroy and the swap, _recv is briefly 0, and stats and PTZ report no
            // receiver.
            DestroyReceiver();
            lock (_gate)
            {
                _recv = created;
                _recvPreview = preview;
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(name);
        }
    }

    /// <summary>Captures one frame; true when it was video or audio.</summary>
    private bool Capture()
    {
        NdiLib.VideoFrameV2 v;
        NdiLib.AudioFrameV2 a;
        // A 100 ms timeout with no metadata buffer; any frame type other than video, audio or
        // error returns false.
        var type = _lib!.RecvCaptureV2(_recv, &v, &a, null, 100);
        switch (type)
        {
            case NdiLib.FrameVideo:
                try
                {
                    if (ToIngest(v) is { } video)
                        VideoReceived?.Invoke(video);
                }
                finally
                {
                    // The runtime buffer is freed even when a handler throws, which is why
                    // ToIngest copies the pixels first.
                    _lib.RecvFreeVideoV2(_recv, &v);
                }

                return true;
            case NdiLib.FrameAudio:
                try
                {
                    if (ToIngest(a) is { } audio)
                        AudioReceived?.Invoke(audio);
                }
                finally
                {
                    _lib.RecvFreeAudioV2(_recv, &a);
                }

                return true;
            case NdiLib.FrameError:
                // Caught by Run, which faults once and then waits 500 ms.
                throw new InvalidOperationException($"NDI receive error from '{_sourceName}'");
            default:
                return false;
        }
    }

    /// <summary>Repacks rows to a W*4 stride; BGRX frames get an opaque alpha.</summary>
    private static IngestVideoFrame? ToIngest(in NdiLib.VideoFrameV2 v)
    {
        if (v.Data is null || v.XRes <= 0 || v.YRes <= 0 || (v.FourCC != NdiLib.FourCcBgra && v.FourCC != NdiLib.FourCcBgrx))
            return null;
        var row = v.XRes * 4;
        // For example, a 1920-wide frame has 7680-byte rows; with a 7936-byte runtime stride each
        // row is read from y*7936, and the padding is dropped. A stride of zero is treated as
        // packed.
        var stride = v.LineStrideInBytes > 0 ? v.LineStrideInBytes : row;
        var bgra = new byte[row * v.YRes];
        for (var y = 0; y < v.YRes; y++)
            new ReadOnlySpan<byte>(v.Data + (long)y * stride, row).CopyTo(bgra.AsSpan(y * row, row));
        if (v.FourCC == NdiLib.FourCcBgrx)
        {
            // Byte 3 of each BGRA pixel is alpha; in BGRX it is undefined, so it is forced to 255.
            for (var i = 3; i < bgra.Length; i += 4)
                bgra[i] = 255;
        }

        return new IngestVideoFrame { Bgra = bgra, Width = v.XRes, Height = v.YRes };
    }

    /// <summary>Planar float (one plane per channel) to interleaved s16le.</summary>
    private static IngestAudioFrame? ToIngest(in NdiLib.AudioFrameV2 a)
    {
        if (a.Data is null || a.NoChannels <= 0 || a.NoSamples <= 0)
            return null;
        // A zero channel stride means the planes sit back to back, NoSamples floats each.
        var stride = a.ChannelStrideInBytes > 0 ? a.ChannelStrideInBytes : a.NoSamples * sizeof(float);
        var pcm = new byte[a.NoSamples * a.NoChannels * 2];
        var dst = MemoryMarshal.Cast<byte, short>(pcm.AsSpan());
        for (var c = 0; c < a.NoChannels; c++)
        {
            var plane = (float*)((byte*)a.Data + (long)c * stride);
            for (var i = 0; i < a.NoSamples; i++)
                dst[i * a.NoChannels + c] = (short)Math.Clamp(MathF.Round(plane[i] * 32768f), short.MinValue, short.MaxValue);
        }

        return new IngestAudioFrame { Pcm16 = pcm, Channels = a.NoChannels, SampleRate = a.SampleRate, SampleCount = a.NoSamples };
    }

    private void DestroyReceiver()
    {
        lock (_gate)
        {
            if (_recv != 0)
                _lib!.RecvDestroy(_recv);
            _recv = 0;
        }
    }

    public ValueTask DisposeAsync()
    {
        _stop.Cancel();
        // Joining waits out the current capture, resolve or error wait, so the handle is never
        // destroyed while the thread is using it.
        _thread?.Join();
        DestroyReceiver();
        // Disposed only after the join, so the thread never touches a disposed token.
        _stop.Dispose();
        return ValueTask.CompletedTask;
    }
}
