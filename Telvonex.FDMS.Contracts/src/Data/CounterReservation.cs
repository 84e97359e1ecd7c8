namespace Telvonex.FDMS.Contracts.Data;

/// <summary>
/// Represents a locked counter/global number reservation for receipt processing,
/// optionally carrying the receipt date assigned with it.
/// </summary>
/// <param name="Counter">Per-day counter within a fiscal day.</param>
/// <param name="GlobalNo">Lifetime counter per device.</param>
/// <param name="PreviousHash">Hash from the previous receipt in the chain.</param>
/// <param name="FiscalDayNo">Fiscal day this reservation belongs to.</param>
public sealed record CounterReservation(
    int Counter,
    int GlobalNo,
    string PreviousHash,
    int FiscalDayNo)
{
    /// <summary>
    /// Receipt timestamp assigned with the reservation; <c>null</c> when not set.
    /// </summary>
    public DateTime? ReceiptDate { get; init; }
}
