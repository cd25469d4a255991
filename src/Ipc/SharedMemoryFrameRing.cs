using System.Buffers.Binary;
using System.IO.MemoryMappedFiles;

namespace TelreLia.MediaNode.Ipc;

/// <summary>
/// Ring of BGRA frame slots in a memory-mapped file, written by an outside browser host and read
/// by the browser capture source.
/// <para>
/// Layout (all integers little-endian). The file is <c>4096 + slotCount * slotBytes</c> bytes:
/// <list type="table">
/// <item><term>0, 8 bytes</term><description>magic, ASCII <c>MNFRING1</c></description></item>
/// <item><term>8, u32</term><description>version, 1</description></item>
/// <item><term>12, u32</term><description>header bytes, 4096 (slot 0's pixels start here)</description></item>
/// <item><term>16, u32 / 20, u32</term><description>width, height in pixels</description></item>
/// <item><term>24, u32</term><description>stride, width * 4 (rows tightly packed, BGRA byte order)</description></item>
/// <item><term>28, u32</term><description>frames per second the reader expects</description></item>
/// <item><term>32, u32</term><description>slot count</description></item>
/// <item><term>36, u32</term><description>slot bytes, stride * height</description></item>
/// <item><term>40, u64</term><description>latest published sequence (0 = no frame yet)</description></item>
/// <item><term>64 + 16*i, u64</term><description>slot i's sequence (0 while it is being written)</description></item>
/// <item><term>72 + 16*i, i64</term><description>slot i's capture time, UTC .NET ticks (0 = unknown)</description></item>
/// <item><term>4096 + i*slotBytes</term><description>slot i's pixels</description></item>
/// </list>
/// </para>
/// <para>
/// Writer protocol: frame number n (1, 2, 3 …) goes to slot <c>(n - 1) % slotCount</c>. The writer
/// stores 0 in that slot's sequence, then the pixels and the time, then n in the slot's sequence,
/// and last n in the header's latest sequence. A reader copies a slot only while its sequence
/// reads n both before and after the copy, so it never returns a torn frame.
/// </para>
/// </summary>
public sealed unsafe class SharedMemoryFrameRing : IDisposable
{
    /// <summary>Size of the header that precedes the slots.</summary>
    public const int HeaderBytes = 4096;

    private static ReadOnlySpan<byte> Magic => "MNFRING1"u8;
    private const int SlotTableOffset = 64;
    private const int SlotEntryBytes = 16;
    /// <summary>Slots whose table entries fit in the header.</summary>
    private const int MaxSlots = (HeaderBytes - SlotTableOffset) / SlotEntryBytes;

    private readonly MemoryMappedFile _map;
    private readonly MemoryMappedViewAccessor _view;
    private readonly byte* _base;
    private readonly int _width;
    private readonly int _height;
    private int _disposed;

    private SharedMemoryFrameRing(string path, MemoryMappedFile map, int width, int height, int slotCount)
    {
        Path = path;
        _map = map;
        _view = map.CreateViewAccessor(0, 0, MemoryMappedFileAccess.ReadWrite);
        byte* p = null;
        _view.SafeMemoryMappedViewHandle.AcquirePointer(ref p);
        _base = p + _view.PointerOffset;
        _width = width;
        _height = height;
        SlotCount = slotCount;
        SlotBytes = width * height * 4;
    }

    /// <summary>Creates (or replaces) the ring file for frames of the given size.</summary>
    public static SharedMemoryFrameRing Create(string path, int width, int height, int fps, int ringSlots)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfLessThan(width, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(height, 1);
        ringSlots = Math.Clamp(ringSlots, 1, MaxSlots);
        var slotBytes = (long)width * height * 4;
        // A replaced file is unlinked first, so a reader still mapping the old one is not truncated.
        if (File.Exists(path))
            File.Delete(path);
        var fs = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        fs.SetLength(HeaderBytes + ringSlots * slotBytes);
        Span<byte> header = stackalloc byte[40];
        Magic.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header[8..], 1);
        BinaryPrimitives.WriteUInt32LittleEndian(header[12..], HeaderBytes);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], (uint)width);
        BinaryPrimitives.WriteUInt32LittleEndian(header[20..], (uint)height);
        BinaryPrimitives.WriteUInt32LittleEndian(header[24..], (uint)width * 4);
        BinaryPrimitives.WriteUInt32LittleEndian(header[28..], (uint)Math.Max(1, fps));
        BinaryPrimitives.WriteUInt32LittleEndian(header[32..], (uint)ringSlots);
        BinaryPrimitives.WriteUInt32LittleEndian(header[36..], (uint)slotBytes);
        fs.Write(header);
        fs.Flush();
        var map = MemoryMappedFile.CreateFromFile(fs, null, 0, MemoryMappedFileAccess.ReadWrite,
            HandleInheritability.None, leaveOpen: false);
        return new SharedMemoryFrameRing(path, map, width, height, ringSlots);
    }

    /// <summary>Opens a ring file that another process created.</summary>
    public static SharedMemoryFrameRing Open(string path)
    {
        var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            Span<byte> header = stackalloc byte[40];
            fs.ReadExactly(header);
            if (!header[..8].SequenceEqual(Magic))
                throw new InvalidDataException($"'{path}' is not a frame ring");
            var width = (int)BinaryPrimitives.ReadUInt32LittleEndian(header[16..]);
            var height = (int)BinaryPrimitives.ReadUInt32LittleEndian(header[20..]);
            var slots = (int)BinaryPrimitives.ReadUInt32LittleEndian(header[32..]);
            if (width < 1 || height < 1 || slots < 1 || slots > MaxSlots
                || fs.Length < HeaderBytes + (long)slots * width * height * 4)
                throw new InvalidDataException($"Frame ring '{path}' has an invalid header");
            var map = MemoryMappedFile.CreateFromFile(fs, null, 0, MemoryMappedFileAccess.ReadWrite,
                HandleInheritability.None, leaveOpen: false);
            return new SharedMemoryFrameRing(path, map, width, height, slots);
        }
        catch
        {
            fs.Dispose();
            throw;
        }
    }

    public string Path { get; }

    public int SlotCount { get; }

    public int SlotBytes { get; }

    /// <summary>Newest complete frame newer than <paramref name="lastSequence"/>, never a torn one.</summary>
    public bool TryRead(ref ulong lastSequence, out VideoFrame? frame)
    {
        frame = null;
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        // A few attempts: the writer may lap the slot being copied, and then the next newest is tried.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            var latest = Volatile.Read(ref *(ulong*)(_base + 40));
            if (latest == 0 || latest <= lastSequence)
                return false;
            var slot = (int)((latest - 1) % (ulong)SlotCount);
            var entry = _base + SlotTableOffset + slot * SlotEntryBytes;
            if (Volatile.Read(ref *(ulong*)entry) != latest)
                continue;
            var pixels = new byte[SlotBytes];
            new ReadOnlySpan<byte>(_base + HeaderBytes + (long)slot * SlotBytes, SlotBytes).CopyTo(pixels);
            var ticks = Volatile.Read(ref *(long*)(entry + 8));
            Interlocked.MemoryBarrier();
            if (Volatile.Read(ref *(ulong*)entry) != latest)
                continue;
            lastSequence = latest;
            frame = new VideoFrame
            {
                Bgra = pixels,
                Width = _width,
                Height = _height,
                TimestampUtc = ticks > 0 && ticks <= DateTime.MaxValue.Ticks
                    ? new DateTime(ticks, DateTimeKind.Utc)
                    : DateTime.UtcNow,
            };
            return true;
        }
        return false;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _view.SafeMemoryMappedViewHandle.ReleasePointer();
        _view.Dispose();
        _map.Dispose();
    }
}
