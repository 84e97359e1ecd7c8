namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// The worker service's state as a lifecycle manager reports it, with the actions it allows now.
/// </summary>
public sealed record ServiceStatus
{
    public ServiceState State { get; init; }
    public ServiceLifecycleMode Mode { get; init; }
    public bool CanStart { get; init; }
    public bool CanStop { get; init; }
    public bool CanRestart { get; init; }
    public int? ProcessId { get; init; }
    public TimeSpan? Uptime { get; init; }
    public string? Details { get; init; }
}
