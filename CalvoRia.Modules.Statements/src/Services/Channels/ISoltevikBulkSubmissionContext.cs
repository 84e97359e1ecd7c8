using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;

namespace CalvoRia.Modules.Statements.Services.Channels;

/// <summary>
/// Per-batch-run context that carries the single SolteVik upload result to each member of the batch,
/// keyed by bill number.
/// </summary>
public interface ISoltevikBulkSubmissionContext
{
    /// <summary>True only while a bulk run is executing.</summary>
    bool IsActive { get; }

    /// <summary>
    /// Marks the context active for the duration of one run.
    /// </summary>
    void Activate();

    /// <summary>
    /// Stores the retrieved status for one member, keyed by bill number.
    /// </summary>
    void SetResult(string billNumber, ChannelDistributionResult result);

    /// <summary>
    /// Retrieves the stored status for a member. Returns false when none was stored.
    /// </summary>
    bool TryGetResult(string billNumber, out ChannelDistributionResult result);
}
