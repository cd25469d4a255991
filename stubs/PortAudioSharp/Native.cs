// Stand-in for the PortAudioSharp binding, which no registry serves: only the members the engine
// calls, calling the system PortAudio (libportaudio.so.2) through P/Invoke.

using System.Reflection;
using System.Runtime.InteropServices;

namespace PortAudioSharp;

/// <summary>
/// The portaudio.h entry points the binding calls. The library name "portaudio" is resolved to the
/// file names distributions actually ship: Debian's libportaudio2 has only libportaudio.so.2, the
/// unversioned name comes with the -dev package.
/// </summary>
internal static class Native
{
    private const string Lib = "portaudio";

    private static readonly string[] Candidates = OperatingSystem.IsWindows()
        ? ["portaudio.dll", "portaudio_x64.dll", "libportaudio.dll"]
        : OperatingSystem.IsMacOS()
            ? ["libportaudio.2.dylib", "libportaudio.dylib"]
            : ["libportaudio.so.2", "libportaudio.so"];

    static Native() => NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, Resolve);

    /// <summary>Touching this runs the static constructor, so the resolver is in place before any call.</summary>
    internal static void EnsureResolver()
    {
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        if (name != Lib)
            return IntPtr.Zero;
        foreach (var file in Candidates)
        {
            if (NativeLibrary.TryLoad(file, assembly, path, out var handle))
                return handle;
        }

        return IntPtr.Zero; // the runtime then throws DllNotFoundException from the calling member
    }

    /// <summary>PaStreamParameters; sampleFormat is an unsigned long in C.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PaStreamParameters
    {
        public int device;
        public int channelCount;
        public CULong sampleFormat;
        public double suggestedLatency;
        public IntPtr hostApiSpecificStreamInfo;

        public PaStreamParameters(StreamParameters p)
        {
            device = p.device;
            channelCount = p.channelCount;
            sampleFormat = new CULong((uint)p.sampleFormat);
            suggestedLatency = p.suggestedLatency;
            hostApiSpecificStreamInfo = p.hostApiSpecificStreamInfo;
        }
    }

    /// <summary>PaDeviceInfo as the library lays it out.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct PaDeviceInfo
    {
        public int structVersion;
        public IntPtr name;
        public int hostApi;
        public int maxInputChannels;
        public int maxOutputChannels;
        public double defaultLowInputLatency;
        public double defaultLowOutputLatency;
        public double defaultHighInputLatency;
        public double defaultHighOutputLatency;
        public double defaultSampleRate;
    }

    /// <summary>PaStreamCallback; frameCount and statusFlags are unsigned longs in C.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate int PaStreamCallback(
        IntPtr input,
        IntPtr output,
        CULong frameCount,
        ref StreamCallbackTimeInfo timeInfo,
        CULong statusFlags,
        IntPtr userData);

    [DllImport(Lib)] internal static extern int Pa_Initialize();
    [DllImport(Lib)] internal static extern int Pa_Terminate();
    [DllImport(Lib)] internal static extern IntPtr Pa_GetErrorText(int error);
    [DllImport(Lib)] internal static extern int Pa_GetDeviceCount();
    [DllImport(Lib)] internal static extern int Pa_GetDefaultInputDevice();
    [DllImport(Lib)] internal static extern int Pa_GetDefaultOutputDevice();
    [DllImport(Lib)] internal static extern IntPtr Pa_GetDeviceInfo(int device);

    [DllImport(Lib)]
    internal static extern unsafe int Pa_OpenStream(
        out IntPtr stream,
        PaStreamParameters* inputParameters,
        PaStreamParameters* outputParameters,
        double sampleRate,
        CULong framesPerBuffer,
        CULong streamFlags,
        IntPtr streamCallback,
        IntPtr userData);

    [DllImport(Lib)] internal static extern int Pa_StartStream(IntPtr stream);
    [DllImport(Lib)] internal static extern int Pa_StopStream(IntPtr stream);
    [DllImport(Lib)] internal static extern int Pa_CloseStream(IntPtr stream);

    /// <summary>Throws for a negative PaError, with the library's own text.</summary>
    internal static int Check(int result, string call)
    {
        if (result < 0)
            throw new InvalidOperationException($"{call} failed: {Marshal.PtrToStringUTF8(Pa_GetErrorText(result))} ({result})");
        return result;
    }
}
