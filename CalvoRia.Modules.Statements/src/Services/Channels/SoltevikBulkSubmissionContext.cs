/*
 * Holds distribution results keyed by exact, case-sensitive bill number, behind an activation flag
 * that only ever turns on.
 */
using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;

namespace CalvoRia.Modules.Statements.Services.Channels;

public sealed class SoltevikBulkSubmissionContext : ISoltevikBulkSubmissionContext
{
    private readonly Dictionary<string, ChannelDistributionResult> _results
        = new(StringComparer.Ordinal);

    public bool IsActive { get; private set; }

    public void Activate() => IsActive = true;

    /// <summary>
    /// A repeated bill number replaces the earlier result.
    /// </summary>
    public void SetResult(string billNumber, ChannelDistributionResult result)
        => _results[billNumber] = result;

    public bool TryGetResult(string billNumber, out ChannelDistributionResult result)
        => _results.TryGetValue(billNumber, out result!);
}
