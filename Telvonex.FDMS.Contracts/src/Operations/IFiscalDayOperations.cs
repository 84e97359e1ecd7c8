using Telvonex.FDMS.Contracts.Results;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Fiscal day lifecycle (open, close, status) and receipt-counter reconciliation
/// with the FDMS server. Gated: status required before receipt submission;
/// read ops work offline.
/// </summary>
public interface IFiscalDayOperations
{
    /// <summary> Opens a new fiscal day for the given device (local clock time). </summary>
    Task<Result<FiscalDayOpened>> OpenAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary> Opens a new fiscal day for the given device with an explicit timestamp. </summary>
    Task<Result<FiscalDayOpened>> OpenAsync(int deviceId, DateTime openDateTime, CancellationToken cancellationToken = default);

    /// <summary> Closes the current fiscal day for the given device (local clock time). </summary>
    Task<Result<FiscalDayClosed>> CloseAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary> Closes the current fiscal day for the given device with explicit timestamp. </summary>
    Task<Result<FiscalDayClosed>> CloseAsync(int deviceId, DateTime closeDateTime, CancellationToken cancellationToken = default);

    /// <summary> Gets the current fiscal day status (Opened, Closed, or CloseInitiated). </summary>
    Task<Result<FiscalDayStatusResult>> GetStatusAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Fetch server status, diff per-counter against local counters, and resolve
    /// mismatches via the reconciliation sync loop. Gracefully no-ops when no
    /// fiscal day is open on either end.
    /// </summary>
    Task<Result<ReconciliationResult>> ReconcileAsync(int deviceId, CancellationToken cancellationToken = default);
}
