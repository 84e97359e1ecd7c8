using CalvoRia.Modules.Statements.Services.Channels;

namespace CalvoRia.Modules.Statements.Services;

/// <summary>
/// Read surface over the tenant SolteVik bill policy.
/// </summary>
public interface ISoltevikBillPolicyProvider
{
    /// <summary>
    /// The current persisted policy.
    /// </summary>
    Task<SoltevikBillBuildPolicy> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>True when the tenant has opted into NOT sending a balance message for a zero or negative balance.</summary>
    bool SuppressMessagesForNonPositiveBalance { get; }
}
