// Stand-in for the LiveKit .NET SDK (namespace LiveKit.Rtc.Internal): the FFI client and handle
// that LiveKitHeadlessSubscribe reaches for. There is no native FFI behind this stand-in, so
// requests are accepted and do nothing.
using System.Runtime.InteropServices;
using LiveKit.Proto;

namespace LiveKit.Rtc.Internal;

/// <summary>Sends raw requests to the SDK's FFI.</summary>
public sealed class FfiClient
{
    private FfiClient()
    {
    }

    /// <summary>The process-wide client.</summary>
    public static FfiClient Instance { get; } = new();

    public FfiResponse SendRequest(FfiRequest request)
        => new(); // no native FFI here: media flows to every subscriber anyway
}

/// <summary>Handle to an object owned by the FFI; its id is the raw handle value.</summary>
public sealed class FfiHandle : SafeHandle
{
    public FfiHandle(IntPtr handle)
        : base(IntPtr.Zero, true)
    {
        SetHandle(handle);
    }

    public override bool IsInvalid => handle == IntPtr.Zero;

    public ulong HandleId => (ulong)handle;

    /// <summary>Nothing native is owned here, so releasing always succeeds.</summary>
    protected override bool ReleaseHandle() => true;
}
