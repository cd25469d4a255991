namespace TelreLia.MediaNode.Host;

/// <summary>One reading of this process's resource use, as /v1/health/resources reports it.</summary>
public sealed record ProcessResourceSample(
    int Pid,
    double CpuPercent,
    long WorkingSetBytes,
    long PrivateBytes,
    int ThreadCount);

/// <summary>
/// Samples this process's CPU, memory and thread use; CPU is measured since the previous sample.
/// Compile-only for now: completed by issue 3.
/// </summary>
public sealed class ProcessResourceSampler
{
    public ProcessResourceSample Sample() =>
        throw new NotSupportedException("ProcessResourceSampler.Sample is completed by issue 3 (control planes).");
}
