/*
 * Provides audio-only input through one of two paths, chosen once from the device name. "loopback"
 * or "in-process" reads the latest frame from a named in-process audio bus. Any other name opens a
 * PortAudio float32 input stream on a device found by name or index. The capture callback copies
 * each buffer into a new interleaved frame and replaces the cached frame under a lock, and polls
 * return that frame. PortAudio Initialize and Terminate run under a shared lock, and DisposeAsync
 * terminates only if this source initialized it.
 */
using TelreLia.Core;
using TelreLia.Io;
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Share;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PaStream = PortAudioSharp.Stream;
using System.Runtime.InteropServices;

namespace TelreLia.MediaNode.Sources;

/// <summary>
/// Local audio capture on the MediaNode (not the desktop NetworkAudio mixer).
/// In-process loopback copies to <see cref="NamedAudioBus"/>; otherwise PortAudio on this host.
/// </summary>
public sealed class LocalAudioSource : IMediaSource
{
    private readonly ILogger _logger;
    private readonly string _deviceName;
    private readonly int _channels;
    /// <summary>
    /// The channel count actually opened after clamping to the device; it stays zero until
    /// OpenAsync reaches the clamp, and until then the callback falls back to the requested count.
    /// </summary>
    private int _openChannels;
    private PortAudioSharp.Stream? _stream;
    /// <summary>
    /// Set once Initialize succeeds, so DisposeAsync calls Terminate only to balance this source's
    /// own Initialize.
    /// </summary>
    private bool _paInitialized;
    private AudioFrame? _audio;
    private readonly object _gate = new();

    public LocalAudioSource(SourceDefinition def, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label;
        _deviceName = string.IsNullOrWhiteSpace(def.DeviceName) ? "Default" : def.DeviceName;
        _channels = def.Channels > 0 ? def.Channels : 2;
        SampleRate = def.SampleRate > 0 ? def.SampleRate : 48000;
        BusName = string.IsNullOrWhiteSpace(def.Name) ? Id : def.Name;
        _logger = logger ?? NullLogger.Instance;
        // Matches the raw definition value case-insensitively; an in-process source never touches
        // PortAudio.
        UseInProcess = string.Equals(def.DeviceName, "loopback", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(def.DeviceName, "in-process", StringComparison.OrdinalIgnoreCase);
    }

    public string Id { get; }
    public string Kind => "local-audio";
    public string Label { get; }
    public string BusName { get; }
    public int SampleRate { get; }
    public bool UseInProcess { get; }

    public bool HasVideo => false;
    public bool HasAudio => true;
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }

    public Task OpenAsync(CancellationToken ct = default)
    {
        if (UseInProcess)
        {
            IsOpen = true;
            Error = null;
            return Task.CompletedTask;
        }

        try
        {
            // PortAudioGate.Lock serializes Initialize and Terminate with other PortAudio users in
            // the process.
            lock (PortAudioGate.Lock)
                PortAudioSharp.PortAudio.Initialize();
            _paInitialized = true;

            var deviceIndex = FindInputDevice(_deviceName);
            // FindInputDevice falls back to the default input, so a negative index means the
            // fallback is negative too. PortAudio stays initialized and is released on dispose.
            if (deviceIndex < 0)
            {
                Error = $"Audio input device '{_deviceName}' not found";
                IsOpen = false;
                return Task.CompletedTask;
            }

            var deviceInfo = PortAudioSharp.PortAudio.GetDeviceInfo(deviceIndex);
            // Clamped to 1 through the device maximum: requesting 8 on a 2-channel device opens 2,
            // and a device reporting 0 still opens 1.
            _openChannels = Math.Clamp(_channels, 1, Math.Max(1, deviceInfo.maxInputChannels));
            var input = new PortAudioSharp.StreamParameters
            {
                device = deviceIndex,
                channelCount = _openChannels,
                sampleFormat = PortAudioSharp.SampleFormat.Float32,
                suggestedLatency = deviceInfo.defaultLowInputLatency,
            };
            // Passing default output parameters makes the stream input-only, and it requests
            // buffers of 480 frames, which is 10 ms at 48 kHz.
            _stream = new PaStream(
                input,
                default,
                SampleRate,
                FramesPerBuffer,
                PortAudioSharp.StreamFlags.ClipOff,
                CaptureCallback,
                IntPtr.Zero);
            _stream.Start();
            IsOpen = true;
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            IsOpen = false;
            _logger.LogWarning(ex, "Local audio source '{Id}' degraded", Id);
            // Stops and drops whatever stream was created before the failure.
            PortAudioStreams.SafeStopAndDispose(_stream);
            _stream = null;
        }

        return Task.CompletedTask;
    }

    public bool TryGetVideo(out VideoFrame? frame)
    {
        frame = null;
        return false;
    }

    public bool TryGetAudio(out AudioFrame? frame)
    {
        if (UseInProcess)
            return NamedAudioBus.TryGet(BusName, out frame);

        lock (_gate)
        {
            frame = _audio;
            return frame is not null;
        }
    }

    public ValueTask DisposeAsync()
    {
        IsOpen = false;
        PortAudioStreams.SafeStopAndDispose(_stream);
        _stream = null;
        if (_paInitialized)
        {
            lock (PortAudioGate.Lock)
            {
                try
                {
                    PortAudioSharp.PortAudio.Terminate();
                }
                catch
                {
                    // ignore shutdown errors on other PortAudio users
                }
            }

            _paInitialized = false;
        }

        return ValueTask.CompletedTask;
    }

    private const uint FramesPerBuffer = 480;

    private PortAudioSharp.StreamCallbackResult CaptureCallback(
        IntPtr input, IntPtr output, uint frameCount,
        ref PortAudioSharp.StreamCallbackTimeInfo timeInfo,
        PortAudioSharp.StreamCallbackFlags statusFlags,
        IntPtr userData)
    {
        try
        {
            // A missing input buffer yields no frame but keeps the stream running.
            if (input == IntPtr.Zero)
                return PortAudioSharp.StreamCallbackResult.Continue;

            var channels = _openChannels > 0 ? _openChannels : _channels;
            // Interleaved sample count: 480 frames times 2 channels gives 960 floats, copied into
            // a fresh array on each callback.
            var frameLength = (int)frameCount * channels;
            var buffer = new float[frameLength];
            Marshal.Copy(input, buffer, 0, frameLength);
            var frame = new AudioFrame
            {
                Interleaved = buffer,
                Channels = channels,
                SampleRate = SampleRate,
                TimestampUtc = DateTime.UtcNow,
            };
            // Only the newest buffer is kept, so a buffer not polled before the next callback is
            // replaced.
            lock (_gate)
                _audio = frame;
        }
        catch
        {
            // keep capture thread alive
        }
        // Continue is returned even after an exception, so one failed buffer does not stop the
        // stream.
        return PortAudioSharp.StreamCallbackResult.Continue;
    }

    /// <summary>
    /// Resolution order: a blank name or "default" gives the default input. An in-range integer
    /// gives that index even without inputs. Otherwise the first input-capable device whose name
    /// matches case-insensitively is used, and failing that, the default input.
    /// </summary>
    private static int FindInputDevice(string deviceIdOrName)
    {
        if (string.IsNullOrWhiteSpace(deviceIdOrName)
            || deviceIdOrName.Equals("default", StringComparison.OrdinalIgnoreCase))
        {
            return PortAudioSharp.PortAudio.DefaultInputDevice;
        }

        if (int.TryParse(deviceIdOrName, out var explicitIndex)
            && explicitIndex >= 0
            && explicitIndex < PortAudioSharp.PortAudio.DeviceCount)
        {
            return explicitIndex;
        }

        for (var i = 0; i < PortAudioSharp.PortAudio.DeviceCount; i++)
        {
            PortAudioSharp.DeviceInfo info;
            try
            {
                info = PortAudioSharp.PortAudio.GetDeviceInfo(i);
            }
            catch
            {
                // A device whose info cannot be read is skipped instead of ending the search.
                continue;
            }

            if (info.maxInputChannels <= 0)
                continue;
            if (info.name.Equals(deviceIdOrName, StringComparison.OrdinalIgnoreCase))
                return i;
        }

        return PortAudioSharp.PortAudio.DefaultInputDevice;
    }
}
