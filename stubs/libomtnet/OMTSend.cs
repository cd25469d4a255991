// Stand-in for the OMT runtime's sender (libomtnet.OMTSend); no registry serves the real one. It does
// not encode or announce anything: it serves each video frame it is given, raw, to every receiver
// connected over loopback TCP on the port it reports.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace libomtnet;

/// <summary>
/// An OMT-like video sender. Each frame goes to every connected receiver as a 32-byte little-endian
/// header (width, height, stride, frame-rate numerator, denominator as int32; timestamp as int64;
/// data length as int32) followed by the data.
/// </summary>
public sealed class OMTSend : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<NetworkStream> _receivers = new();
    private readonly object _gate = new();

    public OMTSend(string name)
    {
        Name = name;
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptLoopAsync();
    }

    public string Name { get; }

    /// <summary>Loopback TCP port receivers connect to.</summary>
    public int Port { get; }

    /// <summary>Where receivers reach this sender, as host:port.</summary>
    public string Address => $"127.0.0.1:{Port}";

    /// <summary>Sends one BGRA frame (stride*height bytes of data) to every connected receiver.</summary>
    public void SendVideo(int width, int height, int stride, int frameRateN, int frameRateD, long timestamp, byte[] data)
    {
        var length = stride * height;
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, data.Length, nameof(data));
        var header = new byte[32];
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(0), width);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), height);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(8), stride);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(12), frameRateN);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), frameRateD);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(20), timestamp);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), length);
        lock (_gate)
        {
            for (var i = _receivers.Count - 1; i >= 0; i--)
            {
                try
                {
                    _receivers[i].Write(header);
                    _receivers[i].Write(data, 0, length);
                }
                catch (IOException)
                {
                    // The receiver went away; drop it and keep serving the others.
                    _receivers[i].Dispose();
                    _receivers.RemoveAt(i);
                }
            }
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        lock (_gate)
        {
            foreach (var r in _receivers)
                r.Dispose();
            _receivers.Clear();
        }
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                client.NoDelay = true;
                lock (_gate)
                    _receivers.Add(client.GetStream());
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // The listener was stopped by Dispose.
        }
    }
}
