using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.SharedKernel.Contracts.Persistence;

/// <summary>
/// Repository for service heartbeat persistence.
/// Key: (TenantId, MachineName)
/// </summary>
public interface IHeartbeatRepository
{
    /// <summary>
    /// Creates or updates a heartbeat record.
    /// </summary>
    Task UpsertHeartbeatAsync(ServiceHeartbeat heartbeat, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the most recent heartbeat across all machines for the current tenant.
    /// Returns null if no heartbeat has ever been written.
    /// </summary>
    Task<ServiceHeartbeat?> GetLatestHeartbeatAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the heartbeat for the current tenant's specified machine.
    /// Returns null if no heartbeat exists for this machine.
    /// </summary>
    Task<ServiceHeartbeat?> GetHeartbeatByMachineAsync(string machineName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets all heartbeat records across all tenants.
    /// </summary>
    Task<List<ServiceHeartbeat>> GetAllHeartbeatsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Deletes heartbeats for the current tenant that are older than the specified threshold.
    /// Default: 60 minutes.
    /// </summary>
    Task<int> DeleteStaleHeartbeatsAsync(int staleThresholdMinutes = 60, CancellationToken cancellationToken = default);
}
