using ErrorOr;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;

/// <summary>
/// Validates that distribution channel dependencies (broker, etc.) are available
/// before any distribution work is performed. Fail-closed: if the broker is
/// unreachable or misconfigured, returns an error so callers skip the run entirely.
/// </summary>
public interface IDistributionPreflightService
{
    /// <summary>Checks broker availability and configuration. Returns error if anything critical is missing.</summary>
    Task<ErrorOr<Success>> ValidateAsync(CancellationToken ct = default);
}
