/*
 * Reports fiscalization as switched off. IsEnabled is false, fiscalizing a transaction fails with
 * Fdms.Disabled, and the lookups answer without error as if nothing was ever fiscalized.
 */
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using ErrorOr;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Implementation of IFdmsService that reports FDMS as disabled
/// </summary>
internal sealed class DisabledFdmsService : IFdmsService
{
    public bool IsEnabled => false;

    public Task<ErrorOr<FiscalizationResultDto>> FiscalizeTransactionAsync(FiscalizationRequestDto fiscalizationRequest, CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<FiscalizationResultDto>>(Error.Failure("Fdms.Disabled", "FDMS fiscalization is disabled in configuration."));

    /// <summary>
    /// Null means no earlier fiscalization is found, for any transaction id.
    /// </summary>
    public Task<FiscalizationResultDto?> FindExistingFiscalizationAsync(string transactionId, CancellationToken cancellationToken = default)
        => Task.FromResult<FiscalizationResultDto?>(null);

    /// <summary>
    /// Delivery reports the NotApplicable state, distinct from a failure, with a reason text.
    /// </summary>
    public Task<FiscalDelivery> GetFiscalDeliveryAsync(string transactionId, CancellationToken cancellationToken = default)
        => Task.FromResult(new FiscalDelivery(FiscalDeliveryState.NotApplicable, "FDMS is disabled."));
}
