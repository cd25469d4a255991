// Stand-in for the PortAudioSharp binding, which no registry serves: only the members the engine
// calls, calling the system PortAudio (libportaudio.so.2) through P/Invoke.

using System.Runtime.InteropServices;

namespace PortAudioSharp;

/// <summary>An open PortAudio stream in callback mode.</summary>
public sealed class Stream : IDisposable
{
    private readonly Callback _callback;
    private readonly Native.PaStreamCallback _native;

    // PortAudio calls back through a raw function pointer from its own thread, so the delegate is
    // pinned in a handle until the stream is closed; a collected delegate would crash the process.
    private GCHandle _nativeHandle;
    private IntPtr _stream;

    /// <summary>Runs on PortAudio's audio thread for every buffer.</summary>
    public delegate StreamCallbackResult Callback(
        IntPtr input,
        IntPtr output,
        uint frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        StreamCallbackFlags statusFlags,
        IntPtr userData);

    /// <summary>
    /// Opens a stream; a null direction is not opened. The parameter names are part of the
    /// surface, because the engine passes them by name.
    /// </summary>
    public unsafe Stream(
        StreamParameters? inParams,
        StreamParameters? outParams,
        double sampleRate,
        uint framesPerBuffer,
        StreamFlags streamFlags,
        Callback callback,
        object userData)
    {
        ArgumentNullException.ThrowIfNull(callback);
        _callback = callback;
        _native = OnNativeCallback;
        _nativeHandle = GCHandle.Alloc(_native);
        // userData is handed back to the managed callback as IntPtr.Zero: the engine passes none.
        Native.PaStreamParameters inNative = default, outNative = default;
        if (inParams is { } i)
            inNative = new Native.PaStreamParameters(i);
        if (outParams is { } o)
            outNative = new Native.PaStreamParameters(o);
        try
        {
            Native.Check(
                Native.Pa_OpenStream(
                    out _stream,
                    inParams.HasValue ? &inNative : null,
                    outParams.HasValue ? &outNative : null,
                    sampleRate,
                    new CULong(framesPerBuffer),
                    new CULong((uint)streamFlags),
                    Marshal.GetFunctionPointerForDelegate(_native),
                    IntPtr.Zero),
                "Pa_OpenStream");
        }
        catch
        {
            _nativeHandle.Free();
            throw;
        }
    }

    public void Start() => Native.Check(Native.Pa_StartStream(Handle), "Pa_StartStream");

    public void Stop() => Native.Check(Native.Pa_StopStream(Handle), "Pa_StopStream");

    /// <summary>Closes the stream (which stops it) and only then releases the callback.</summary>
    public void Dispose()
    {
        if (_stream != IntPtr.Zero)
        {
            Native.Pa_CloseStream(_stream);
            _stream = IntPtr.Zero;
        }

        if (_nativeHandle.IsAllocated)
            _nativeHandle.Free();
    }

    private IntPtr Handle => _stream != IntPtr.Zero ? _stream : throw new ObjectDisposedException(nameof(Stream));

    private int OnNativeCallback(
        IntPtr input,
        IntPtr output,
        CULong frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        CULong statusFlags,
        IntPtr userData) =>
        (int)_callback(input, output, (uint)frameCount.Value, ref timeInfo, (StreamCallbackFlags)(uint)statusFlags.Value, IntPtr.Zero);
}
