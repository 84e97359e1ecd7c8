/*
 * Answers every fiscal-day call at once with the same Fdms.Disabled failure and does no device or
 * network work, so callers meet disabled fiscalization through their ordinary error path.
 */
using Telvonex.FDMS.Contracts.Models.Enums;
using ErrorOr;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Fallback <see cref="IFdmsDayManagementService"/> used when FDMS is disabled: every fiscal-day
/// operation reports unavailable.
/// </summary>
internal sealed class DisabledFdmsDayManagementService : IFdmsDayManagementService
{
    /// <summary>
    /// Task.FromResult hands back an already completed task, so none of these members needs async
    /// or await.
    /// </summary>
    public Task<ErrorOr<Success>> OpenFiscalDayAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<Success>>(Error.Failure("Fdms.Disabled", "FDMS fiscalization is disabled in configuration."));

    public Task<ErrorOr<FdmsDayCloseResult>> CloseFiscalDayAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<FdmsDayCloseResult>>(Error.Failure("Fdms.Disabled", "FDMS fiscalization is disabled in configuration."));

    public Task<ErrorOr<FiscalDayStatus>> GetFiscalDayStatusAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<FiscalDayStatus>>(Error.Failure("Fdms.Disabled", "FDMS fiscalization is disabled in configuration."));

    /// <summary>
    /// Even the open-day check is an error rather than false, so a caller cannot read a disabled
    /// setup as a closed day.
    /// </summary>
    public Task<ErrorOr<bool>> IsFiscalDayOpenAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<bool>>(Error.Failure("Fdms.Disabled", "FDMS fiscalization is disabled in configuration."));

    public Task<ErrorOr<Success>> RefreshTaxConfigurationAsync(CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<Success>>(Error.Failure("Fdms.Disabled", "FDMS fiscalization is disabled in configuration."));
}
