namespace TelreLia.MediaNode.Ipc;

/// <summary>
/// Ring of BGRA frame slots in a memory-mapped file, written by an outside browser host and read
/// by the browser capture source. Compile-only for now: completed by issue 3, which also
/// documents the header layout here.
/// </summary>
public sealed class SharedMemoryFrameRing : IDisposable
{
    private const string Pending = "SharedMemoryFrameRing is completed by issue 3 (control planes).";

    private SharedMemoryFrameRing()
    {
    }

    /// <summary>Creates (or replaces) the ring file for frames of the given size.</summary>
    public static SharedMemoryFrameRing Create(string path, int width, int height, int fps, int ringSlots) =>
        throw new NotSupportedException(Pending);

    /// <summary>Opens a ring file that another process created.</summary>
    public static SharedMemoryFrameRing Open(string path) => throw new NotSupportedException(Pending);

    public string Path => throw new NotSupportedException(Pending);

    public int SlotCount => throw new NotSupportedException(Pending);

    public int SlotBytes => throw new NotSupportedException(Pending);

    /// <summary>Newest complete frame newer than <paramref name="lastSequence"/>, never a torn one.</summary>
    public bool TryRead(ref ulong lastSequence, out VideoFrame? frame) => throw new NotSupportedException(Pending);

    public void Dispose() => throw new NotSupportedException(Pending);
}
