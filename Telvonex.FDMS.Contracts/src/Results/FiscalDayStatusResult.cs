using Telvonex.FDMS.Contracts.Models.Enums;

namespace Telvonex.FDMS.Contracts.Results;

/// <summary>
/// The current fiscal-day status of the device, as reported by FDMS.
/// </summary>
/// <param name="FiscalDayNo">The fiscal day number.</param>
/// <param name="Status">The current fiscal-day lifecycle status.</param>
/// <param name="OpenedAt">When the day was opened, or <c>null</c>.</param>
/// <param name="ReceiptCount">The number of receipts issued on the day.</param>
/// <param name="ReconciliationMode">The reconciliation mode, or <c>null</c>.</param>
/// <param name="ProcessingError">An error reported for the day, or <c>null</c>.</param>
public sealed record FiscalDayStatusResult(
    int FiscalDayNo,
    FiscalDayStatus Status,
    DateTime? OpenedAt,
    int ReceiptCount,
    FiscalDayReconciliationMode? ReconciliationMode = null,
    string? ProcessingError = null);
