namespace Telvonex.FDMS.Contracts.Models.Dtos;

/// <summary>
/// Immutable reference to an original receipt for credit/debit notes.
/// Provides clear, intent-revealing code compared to passing raw tuples.
/// Supports both cloud-based lookup (ReceiptId) and local device tracking (DeviceId + GlobalNo + DayNo).
/// </summary>
/// <param name="ReceiptId">Cloud receipt ID for server-side lookup. Optional - null if not available.</param>
/// <param name="DeviceId">Device that issued the original receipt.</param>
/// <param name="ReceiptGlobalNo">Receipt global number from the original receipt.</param>
/// <param name="FiscalDayNo">Fiscal day number when the original receipt was issued.</param>
public sealed record OriginalReceiptReference(
    long? ReceiptId,
    int DeviceId,
    int ReceiptGlobalNo,
    int FiscalDayNo)
{
    /// <summary>
    /// Creates an original receipt reference for local/device-based tracking.
    /// </summary>
    public static OriginalReceiptReference ForDevice(int deviceId, int receiptGlobalNo, int fiscalDayNo)
        => new(null, deviceId, receiptGlobalNo, fiscalDayNo);

    /// <summary>
    /// Converts to CreditDebitNote for use in receipt submissions.
    /// </summary>
    public CreditDebitNote ToCreditDebitNote() => new()
    {
        ReceiptId = ReceiptId,
        DeviceId = DeviceId,
        ReceiptGlobalNo = ReceiptGlobalNo,
        FiscalDayNo = FiscalDayNo
    };
}
