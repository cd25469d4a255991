using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using TelreLia.Io.Media.Senders;

namespace TelreLia.Io.Media.Ingest;

/// <summary>
/// Finds the NDI sources on the network through the NDI runtime; also used by receivers to resolve
/// a short source name ("Cam 1") to its full NDI name ("HOST (Cam 1)"). The runtime is loaded on
/// first use, and a missing runtime is reported through <see cref="IsAvailable"/> and
/// <see cref="UnavailableReason"/>, never thrown.
/// </summary>
public sealed unsafe class NdiDiscovery : IDisposable
{
    private readonly NdiBinaryProvider _provider;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private NdiLib? _lib;
    private nint _find;
    private string? _error;
    private bool _disposed;

    /// <summary>
    /// Only stores its arguments: the graph creates it while creating an ndi source, so it must not
    /// throw when NDI is missing.
    /// </summary>
    public NdiDiscovery(NdiBinaryProvider provider, ILogger logger)
    {
        _provider = provider;
        _logger = logger;
    }

    public bool IsAvailable
    {
        get { lock (_gate) return EnsureFinder(); }
    }

    /// <summary>Why discovery is unavailable; null when available.</summary>
    public string? UnavailableReason
    {
        get { lock (_gate) return EnsureFinder() ? null : _error; }
    }

    /// <summary>
    /// The sources seen after waiting up to <paramref name="wait"/>: the wait ends early once the
    /// list has been stable for a short while after a change, so a known list returns at once.
    /// </summary>
    public IReadOnlyList<NdiSourceInfo> ListSources(TimeSpan wait)
    {
        lock (_gate)
        {
            if (!EnsureFinder())
                return Array.Empty<NdiSourceInfo>();
            var deadline = DateTime.UtcNow + wait;
            var list = Current();
            // An empty list waits for the first change; after any change, 250 ms more lets the
            // sources that are announced together arrive together.
            var slice = list.Count == 0 ? wait : TimeSpan.FromMilliseconds(250);
            while (DateTime.UtcNow < deadline)
            {
                var ms = (uint)Math.Clamp((deadline - DateTime.UtcNow).TotalMilliseconds, 0, slice.TotalMilliseconds);
                if (_lib!.FindWaitForSources(_find, ms) == 0)
                    break;
                list = Current();
                slice = TimeSpan.FromMilliseconds(250);
            }

            return list;
        }
    }

    /// <summary>
    /// The full NDI name for <paramref name="name"/>: an exact match, else the first source named
    /// "HOST (name)"; null when none is seen within <paramref name="wait"/>.
    /// </summary>
    internal string? Resolve(string name, TimeSpan wait)
    {
        var deadline = DateTime.UtcNow + wait;
        while (true)
        {
            var sources = ListSources(TimeSpan.Zero);
            var hit = sources.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.Ordinal))
                      ?? sources.FirstOrDefault(s => s.Name.EndsWith($"({name})", StringComparison.OrdinalIgnoreCase));
            if (hit is not null || DateTime.UtcNow >= deadline)
                return hit?.Name;
            lock (_gate)
            {
                if (!EnsureFinder())
                    return null;
                _lib!.FindWaitForSources(_find, (uint)Math.Clamp((deadline - DateTime.UtcNow).TotalMilliseconds, 0, 500));
            }
        }
    }

    /// <summary>Caller holds the gate.</summary>
    private bool EnsureFinder()
    {
        if (_find != 0)
            return true;
        if (_disposed)
        {
            _error = "NDI discovery is disposed";
            return false;
        }

        try
        {
            _lib = NdiLib.Load(_provider);
            var create = new NdiLib.FindCreate { ShowLocalSources = 1 };
            _find = _lib.FindCreateV2(&create);
            _error = _find == 0 ? "The NDI runtime could not create a finder" : null;
        }
        catch (Exception e)
        {
            _error = e.Message;
            _logger.LogDebug(e, "NDI discovery unavailable");
        }

        return _find != 0;
    }

    private List<NdiSourceInfo> Current()
    {
        uint n = 0;
        var p = _lib!.FindGetCurrentSources(_find, &n);
        var list = new List<NdiSourceInfo>((int)n);
        for (var i = 0; p is not null && i < n; i++)
        {
            var name = Marshal.PtrToStringUTF8(p[i].NdiName);
            if (!string.IsNullOrEmpty(name))
                list.Add(new NdiSourceInfo(name, Marshal.PtrToStringUTF8(p[i].UrlAddress)));
        }

        return list;
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            if (_find != 0)
                _lib!.FindDestroy(_find);
            _find = 0;
        }
    }
}
