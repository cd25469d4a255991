/*
 * Plays composed audio either onto a named in-process audio bus or through a PortAudio output
 * stream. On the bus route, OpenAsync only marks the sink open and each packet is published as is.
 * On the PortAudio route, OpenAsync initializes the library under a shared lock and opens a
 * Float32 output stream on the chosen device. SubmitAudio then appends channel-mapped samples to a
 * pending buffer that the playback callback drains under _gate. DisposeAsync stops the stream,
 * removes the bus entry and terminates PortAudio if this sink initialized it.
 */
using System.Collections.Concurrent;
using TelreLia.Core;
using TelreLia.Io;
using TelreLia.Io.Media;
using TelreLia.MediaNode.Graph;
using TelreLia.MediaNode.Share;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using PortAudioSharp;

namespace TelreLia.MediaNode.Sinks;

/// <summary>
/// Play composed audio to a local output device (PortAudioSharp). <c>deviceName</c> <c>loopback</c>
/// or <c>in-process</c> routes interleaved float PCM to <see cref="NamedAudioBus"/>.
/// Otherwise initializes PortAudio and opens a playback stream on open.
/// </summary>
public sealed class LocalAudioSink : IMediaSink
{
    private readonly ILogger _logger;
    private readonly string _deviceName;
    private readonly int _channels;
    private readonly int _sampleRate;
    private PortAudioSharp.Stream? _stream;
    /// <summary>
    /// Pairs a successful Initialize with one Terminate in DisposeAsync.
    /// </summary>
    private bool _paInitialized;
    /// <summary>
    /// Marks how far the callback has read into _pending; the unplayed samples run from this offset
    /// to the end of the buffer.
    /// </summary>
    private int _pendingOffset;
    /// <summary>
    /// The channel count actually opened, which can be lower than the requested count.
    /// </summary>
    private int _streamChannels;
    private readonly object _gate = new();
    private float[] _pending = Array.Empty<float>();

    public LocalAudioSink(SinkDefinition def, ILogger? logger = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(def.Id);
        Id = def.Id;
        Label = string.IsNullOrWhiteSpace(def.Label) ? def.Id : def.Label!;
        // A blank device name becomes Default; channels default to 2 and sample rate to 48,000 Hz
        // when the definition's value is not positive.
        _deviceName = string.IsNullOrWhiteSpace(def.DeviceName) ? "Default" : def.DeviceName;
        _channels = def.Channels > 0 ? def.Channels : 2;
        _sampleRate = def.SampleRate > 0 ? def.SampleRate : 48_000;
        BusName = string.IsNullOrWhiteSpace(def.Name) ? Id : def.Name!;
        _logger = logger ?? NullLogger.Instance;
        // The in-process route is chosen by a case-insensitive match of "loopback" or
        // "in-process".
        UseInProcess = string.Equals(def.DeviceName, "loopback", StringComparison.OrdinalIgnoreCase)
                       || string.Equals(def.DeviceName, "in-process", StringComparison.OrdinalIgnoreCase);
    }

    public string Id { get; }
    public string Kind => "local-audio";
    public string Label { get; }
    public string BusName { get; }
    public bool UseInProcess { get; }
    public bool IsOpen { get; private set; }
    public string? Error { get; private set; }
    public VideoFrame? LastVideo { get; private set; }
    public AudioFrame? LastAudio { get; private set; }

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
            // Initialize runs under the shared PortAudio lock, which is also taken around
            // Terminate.
            lock (PortAudioGate.Lock)
            {
                PortAudio.Initialize();
            }

            // Set before the device lookup, so a sink that fails after this point still terminates
            // PortAudio on dispose.
            _paInitialized = true;
            // "default" in any case, or a blank name, selects the default output device; any other
            // name goes through FindOutputDevice.
            int device = _deviceName.Equals("default", StringComparison.OrdinalIgnoreCase)
                         || string.IsNullOrWhiteSpace(_deviceName)
                ? PortAudio.DefaultOutputDevice
                : FindOutputDevice(_deviceName);
            if (device < 0)
            {
                Error = $"Audio output device '{_deviceName}' not found";
                IsOpen = false;
                return Task.CompletedTask;
            }

            DeviceInfo info = PortAudio.GetDeviceInfo(device);
            // Channels are clamped to what the device offers, so 6 requested on a 2-channel device
            // gives 2, and the count is at least 1 even if the device reports 0.
            int ch = Math.Clamp(_channels, 1, Math.Max(1, info.maxOutputChannels));
            _streamChannels = ch;
            var outParams = new StreamParameters
            {
                device = device,
                channelCount = ch,
                sampleFormat = SampleFormat.Float32,
                suggestedLatency = info.defaultLowOutputLatency,
            };

            // 480 frames per buffer is 10 ms at 48,000 Hz; the callback pulls from _pending once
            // per buffer.
            _stream = new PortAudioSharp.Stream(
                inParams: null,
                outParams: outParams,
                sampleRate: _sampleRate,
                framesPerBuffer: 480,
                streamFlags: StreamFlags.ClipOff,
                callback: PlaybackCallback,
                userData: IntPtr.Zero);
            _stream.Start();
            IsOpen = true;
            Error = null;
        }
        catch (Exception ex)
        {
            Error = ex.Message;
            IsOpen = false;
            _logger.LogWarning(ex, "Local audio sink '{Id}' degraded", Id);
            PortAudioStreams.SafeStopAndDispose(_stream!);
            _stream = null;
        }

        return Task.CompletedTask;
    }

    public void SubmitVideo(VideoFrame frame)
    {
        LastVideo = frame;
    }

    public void SubmitAudio(AudioFrame frame)
    {
        LastAudio = frame;
        // Packets that arrive before a successful open are recorded but neither queued nor
        // published.
        if (!IsOpen)
        {
            return;
        }

        if (UseInProcess)
        {
            NamedAudioBus.Publish(BusName, frame);
            return;
        }

        lock (_gate)
        {
            // Each packet is queued after the samples still unplayed, so the callback plays the
            // blocks back to back; past a quarter second of backlog the oldest samples go, so a
            // producer running ahead of the device builds no latency. The callback reads the
            // stream's channel count, so the frame's channels are mapped onto it first.
            var mapped = MapChannels(frame.Interleaved, frame.Channels, _streamChannels);
            // At 48,000 Hz stereo the cap is 12,000 × 2 = 24,000 samples, so with a 960-sample
            // packet up to 23,040 of the newest unplayed samples survive, and a packet at or above
            // the cap keeps none.
            int keep = Math.Min(_pending.Length - _pendingOffset,
                Math.Max(0, _sampleRate / 4 * _streamChannels - mapped.Length));
            // The kept samples are sliced from the end of the old buffer and followed by the
            // packet, which is why reading restarts at offset 0.
            _pending = [.. _pending.AsSpan(_pending.Length - keep), .. mapped];
            _pendingOffset = 0;
        }
    }

    public ValueTask DisposeAsync()
    {
        IsOpen = false;
        PortAudioStreams.SafeStopAndDispose(_stream!);
        _stream = null;
        NamedAudioBus.Remove(BusName);
        if (_paInitialized)
        {
            lock (PortAudioGate.Lock)
            {
                try
                {
                    PortAudio.Terminate();
                }
                catch
                {
                }
            }

            _paInitialized = false;
        }

        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Runs on PortAudio's thread. It copies up to frameCount × channels samples from _pending and
    /// leaves the rest of the fresh buffer at zero, so an underrun plays silence. Errors are
    /// swallowed, and the stream is told to continue on every path.
    /// </summary>
    private PortAudioSharp.StreamCallbackResult PlaybackCallback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData)
    {
        try
        {
            if (output == IntPtr.Zero)
            {
                return PortAudioSharp.StreamCallbackResult.Continue;
            }

            int samplesNeeded = (int)frameCount * _streamChannels;
            var buffer = new float[samplesNeeded];
            lock (_gate)
            {
                int remaining = Math.Max(0, _pending.Length - _pendingOffset);
                int take = Math.Min(samplesNeeded, remaining);
                if (take > 0)
                {
                    Array.Copy(_pending, _pendingOffset, buffer, 0, take);
                    _pendingOffset += take;
                }
            }

            // The whole buffer is written each time, including its zero-filled part.
            System.Runtime.InteropServices.Marshal.Copy(buffer, 0, output, samplesNeeded);
        }
        catch
        {
        }

        return PortAudioSharp.StreamCallbackResult.Continue;
    }

    /// <summary>
    /// Re-interleaves <paramref name="src"/> from <paramref name="srcChannels"/> to
    /// <paramref name="dstChannels"/>: channel c takes source channel c, a mono source feeds every
    /// channel, and channels the source lacks stay silent (extra source channels are dropped).
    /// </summary>
    internal static float[] MapChannels(float[] src, int srcChannels, int dstChannels)
    {
        // Equal or non-positive counts return the source array itself, not a copy.
        if (srcChannels <= 0 || dstChannels <= 0 || srcChannels == dstChannels)
            return src;
        // Integer division drops a trailing partial frame, so 5 samples read as stereo give 2
        // frames.
        int frames = src.Length / srcChannels;
        var dst = new float[frames * dstChannels];
        for (int f = 0; f < frames; f++)
        {
            for (int c = 0; c < dstChannels; c++)
            {
                // Mono to stereo copies each sample into both channels; stereo to mono keeps only
                // the first channel; stereo to 4 channels leaves channels 2 and 3 at zero.
                if (srcChannels == 1 || c < srcChannels)
                    dst[f * dstChannels + c] = src[f * srcChannels + (srcChannels == 1 ? 0 : c)];
            }
        }

        return dst;
    }

    private static int FindOutputDevice(string name)
    {
        // A numeric name within range is taken as a device index; otherwise the first
        // output-capable device whose name matches, ignoring case, is chosen.
        if (int.TryParse(name, out int index) && index >= 0 && index < PortAudio.DeviceCount)
        {
            return index;
        }

        for (int i = 0; i < PortAudio.DeviceCount; i++)
        {
            DeviceInfo d;
            try
            {
                d = PortAudio.GetDeviceInfo(i);
            }
            catch
            {
                // Devices whose info cannot be read are skipped.
                continue;
            }

            if (d.maxOutputChannels > 0
                && d.name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        // A name that matches nothing falls back to the default output device.
        return PortAudio.DefaultOutputDevice;
    }
}
