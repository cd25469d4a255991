using System.Diagnostics;

namespace TelreLia.MediaNode.Host;

/// <summary>One reading of this process's resource use, as /v1/health/resources reports it.</summary>
public sealed record ProcessResourceSample(
    int Pid,
    double CpuPercent,
    long WorkingSetBytes,
    long PrivateBytes,
    int ThreadCount);

/// <summary>
/// Samples this process's CPU, memory and thread use; CPU is measured since the previous sample
/// (or since the process started, for the first one), as a share of one core.
/// </summary>
public sealed class ProcessResourceSampler
{
    private readonly object _gate = new();
    private DateTime _lastWallUtc;
    private TimeSpan _lastCpu;

    public ProcessResourceSample Sample()
    {
        using var p = Process.GetCurrentProcess();
        var now = DateTime.UtcNow;
        var cpu = p.TotalProcessorTime;
        double percent;
        lock (_gate)
        {
            if (_lastWallUtc == default)
            {
                _lastWallUtc = p.StartTime.ToUniversalTime();
                _lastCpu = TimeSpan.Zero;
            }
            var wall = (now - _lastWallUtc).TotalMilliseconds;
            percent = wall > 0 ? Math.Max(0, (cpu - _lastCpu).TotalMilliseconds / wall * 100.0) : 0;
            _lastWallUtc = now;
            _lastCpu = cpu;
        }
        return new ProcessResourceSample(p.Id, Math.Round(percent, 2), p.WorkingSet64, p.PrivateMemorySize64, p.Threads.Count);
    }
}
