using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Publishes video and audio as an NDI source. Never blocks the caller: SendFrame and SendAudio
/// only hand the data to a worker thread that calls the runtime, keeping the newest video frame
/// and a short audio queue.
/// </summary>
public sealed unsafe class NdiVideoSender : IAsyncDisposable
{
    /// <summary>About half a second of audio at 30 blocks a second; older blocks are dropped.</summary>
    private const int MaxQueuedAudio = 16;

    private readonly NdiBinaryProvider _provider;
    private readonly string _sourceName;
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly ILogger _logger;
    private readonly ConcurrentQueue<(short[] Pcm, int Channels, int SampleRate)> _audio = new();
    private readonly AutoResetEvent _wake = new(false);
    private NdiLib? _lib;
    private nint _send;
    private CapturedFrame? _pendingVideo;
    private Thread? _worker;
    private volatile bool _stopping;

    public NdiVideoSender(NdiBinaryProvider provider, string sourceName, int width, int height, int fps, ILogger logger)
    {
        _provider = provider;
        _sourceName = sourceName;
        _width = width;
        _height = height;
        _fps = fps;
        _logger = logger;
    }

    public Task OpenAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        _lib = NdiLib.Load(_provider);
        var name = NdiLib.Utf8(_sourceName);
        try
        {
            // Unclocked: a clocked send paces the caller to the frame rate, and sinks must not block.
            var create = new NdiLib.SendCreate { NdiName = name };
            _send = _lib.SendCreateFn(&create);
        }
        finally
        {
            Marshal.FreeCoTaskMem(name);
        }

        if (_send == 0)
            throw new InvalidOperationException($"The NDI runtime could not create the sender '{_sourceName}'.");
        _worker = new Thread(Run) { IsBackground = true, Name = $"ndi-send {_sourceName}" };
        _worker.Start();
        _logger.LogInformation("NDI sender '{Name}' open ({Width}x{Height}@{Fps} configured)", _sourceName, _width, _height, _fps);
        return Task.CompletedTask;
    }

    /// <summary>Sends the frame at its own size, which may differ from the configured one.</summary>
    public void SendFrame(CapturedFrame frame)
    {
        if (frame.Width <= 0 || frame.Height <= 0 || frame.Bgra.Length < frame.Width * frame.Height * 4)
            return;
        Volatile.Write(ref _pendingVideo, frame);
        _wake.Set();
    }

    /// <summary>Sends interleaved 16-bit samples.</summary>
    public void SendAudio(short[] interleavedPcm16, int channels, int sampleRate)
    {
        if (channels <= 0 || sampleRate <= 0 || interleavedPcm16.Length < channels)
            return;
        _audio.Enqueue((interleavedPcm16, channels, sampleRate));
        while (_audio.Count > MaxQueuedAudio && _audio.TryDequeue(out _))
        {
        }

        _wake.Set();
    }

    private void Run()
    {
        while (!_stopping)
        {
            _wake.WaitOne(100);
            if (_stopping)
                break;
            try
            {
                if (Interlocked.Exchange(ref _pendingVideo, null) is { } frame)
                    SendVideoNow(frame);
                while (_audio.TryDequeue(out var block))
                    SendAudioNow(block.Pcm, block.Channels, block.SampleRate);
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "NDI send '{Name}' failed", _sourceName);
            }
        }
    }

    private void SendVideoNow(CapturedFrame frame)
    {
        fixed (byte* p = frame.Bgra)
        {
            // The layout comes from the frame itself; the configured size can be a 1x1 placeholder.
            var v = new NdiLib.VideoFrameV2
            {
                XRes = frame.Width,
                YRes = frame.Height,
                FourCC = NdiLib.FourCcBgra,
                FrameRateN = _fps,
                FrameRateD = 1,
                PictureAspectRatio = (float)frame.Width / frame.Height,
                FrameFormatType = NdiLib.FormatProgressive,
                Timecode = NdiLib.TimecodeSynthesize,
                Data = p,
                LineStrideInBytes = frame.Width * 4,
            };
            _lib!.SendVideoV2(_send, &v);
        }
    }

    private void SendAudioNow(short[] pcm, int channels, int sampleRate)
    {
        fixed (short* p = pcm)
        {
            var a = new NdiLib.AudioInterleaved16s
            {
                SampleRate = sampleRate,
                NoChannels = channels,
                NoSamples = pcm.Length / channels,
                Timecode = NdiLib.TimecodeSynthesize,
                ReferenceLevel = 0,
                Data = p,
            };
            _lib!.SendAudioInterleaved16s(_send, &a);
        }
    }

    public ValueTask DisposeAsync()
    {
        _stopping = true;
        _wake.Set();
        _worker?.Join();
        if (_send != 0)
        {
            _lib!.SendDestroy(_send);
            _send = 0;
        }

        // The wake event is left to the finalizer: a tick may still be inside SendFrame.
        return ValueTask.CompletedTask;
    }
}
