using Telvonex.FDMS.Contracts.Models.Enums;
using ErrorOr;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Service for managing FDMS fiscal day lifecycle operations.
/// Provides domain-facing API that coordinates between Application layer handlers and FDMS integration.
/// Handles opening fiscal days, closing fiscal days, and querying fiscal day status.
/// </summary>
public interface IFdmsDayManagementService
{
    // -------------------------------------------------------------------------
    // Opens a new fiscal day with FDMS.
    // -------------------------------------------------------------------------
    Task<ErrorOr<Success>> OpenFiscalDayAsync(CancellationToken cancellationToken = default);

    // -------------------------------------------------------------------------
    // Closes the current open fiscal day and returns the close result.
    // -------------------------------------------------------------------------
    Task<ErrorOr<FdmsDayCloseResult>> CloseFiscalDayAsync(CancellationToken cancellationToken = default);

    // -------------------------------------------------------------------------
    // Queries the current FDMS status of the active fiscal day.
    // -------------------------------------------------------------------------
    Task<ErrorOr<FiscalDayStatus>> GetFiscalDayStatusAsync(CancellationToken cancellationToken = default);

    // -------------------------------------------------------------------------
    // Convenience predicate for handlers that must gate logic on whether
    // FDMS currently reports a fiscal day as open.
    // -------------------------------------------------------------------------
    Task<ErrorOr<bool>> IsFiscalDayOpenAsync(CancellationToken cancellationToken = default);

    // -------------------------------------------------------------------------
    // On-demand tax configuration refresh — picks up and persists any change to
    // the device's own tax configuration without requiring a fiscal day close first.
    // -------------------------------------------------------------------------
    Task<ErrorOr<Success>> RefreshTaxConfigurationAsync(CancellationToken cancellationToken = default);
}
