using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.Logging;

namespace TelreLia.Io.Media.Senders;

/// <summary>
/// Publishes BGRA video as an OMT source through libomtnet, loaded by path at run time. Never blocks
/// the caller: frames go into a one-frame mailbox that a worker drains, so a slow send drops frames
/// instead of stalling the graph tick.
/// </summary>
public sealed class OmtVideoSender : IAsyncDisposable
{
    /// <summary>
    /// One load context per runtime path: loading the same assembly twice would give two copies of its
    /// types, and a second sink must reuse the first one's.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Assembly>> Runtimes = new(StringComparer.Ordinal);

    private readonly OmtBinaryProvider _provider;
    private readonly string _sourceName;
    private readonly int _width;
    private readonly int _height;
    private readonly int _fps;
    private readonly ILogger _logger;
    private readonly AutoResetEvent _wake = new(false);
    private IDisposable? _sender;
    private Action<int, int, int, int, int, long, byte[]>? _send;
    private CapturedFrame? _pending;
    private Task? _worker;
    private volatile bool _stopping;
    private bool _sendFailed;

    /// <param name="width">Configured width; only logged, since each frame is sent at its own size.</param>
    /// <param name="height">Configured height; only logged, like <paramref name="width"/>.</param>
    public OmtVideoSender(OmtBinaryProvider provider, string sourceName, int width, int height, int fps, ILogger logger)
    {
        _provider = provider;
        _sourceName = sourceName;
        _width = width;
        _height = height;
        _fps = fps;
        _logger = logger;
    }

    /// <summary>Loads the runtime and creates the sender; throws when the runtime is missing or unusable.</summary>
    public Task OpenAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var path = _provider.ResolveLibOmtNetPath() ?? throw new InvalidOperationException("OMT runtime not found");
        var full = Path.GetFullPath(path);
        var assembly = Runtimes.GetOrAdd(full, p => new Lazy<Assembly>(
            () => new AssemblyLoadContext("libomtnet:" + p).LoadFromAssemblyPath(p))).Value;
        var type = assembly.GetType("libomtnet.OMTSend", throwOnError: true)!;
        var instance = Activator.CreateInstance(type, _sourceName)!;
        _sender = (IDisposable)instance;
        var send = type.GetMethod("SendVideo", [typeof(int), typeof(int), typeof(int), typeof(int), typeof(int), typeof(long), typeof(byte[])])
                   ?? throw new InvalidOperationException($"{full} has no OMTSend.SendVideo");
        _send = send.CreateDelegate<Action<int, int, int, int, int, long, byte[]>>(instance);
        var address = type.GetProperty("Address")?.GetValue(instance);
        _logger.LogInformation("OMT sender '{Name}' open at {Address} ({Width}x{Height}@{Fps})",
            _sourceName, address, _width, _height, _fps);
        _worker = Task.Factory.StartNew(Run, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        return Task.CompletedTask;
    }

    /// <summary>Sends the frame at its own size, which may differ from the configured one.</summary>
    public void SendFrame(CapturedFrame frame)
    {
        if (_send == null || _stopping)
            return;
        // Replaces any frame the worker has not taken yet: only the newest is worth sending.
        Volatile.Write(ref _pending, frame);
        _wake.Set();
    }

    private void Run()
    {
        while (true)
        {
            _wake.WaitOne();
            if (_stopping)
                return;
            var frame = Interlocked.Exchange(ref _pending, null);
            if (frame == null)
                continue;
            try
            {
                // Timestamps are the frame's capture time in 100-ns ticks; the stride is tight BGRA.
                _send!(frame.Width, frame.Height, frame.Width * 4, _fps, 1, frame.TimestampUtc.Ticks, frame.Bgra);
            }
            catch (Exception ex)
            {
                // Logged once: a broken frame source would otherwise flood the log at the tick rate.
                if (!_sendFailed)
                    _logger.LogWarning(ex, "OMT sender '{Name}' failed to send a frame", _sourceName);
                _sendFailed = true;
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stopping = true;
        _wake.Set();
        if (_worker != null)
            await _worker.ConfigureAwait(false);
        _sender?.Dispose();
        _sender = null;
        _send = null;
        // _wake is left to the collector: a SendFrame racing this teardown may still Set it.
    }
}
