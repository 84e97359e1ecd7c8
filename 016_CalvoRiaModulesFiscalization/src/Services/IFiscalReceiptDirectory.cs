using CalvoRia.Modules.Fiscalization.Infrastructure;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Directory of persisted fiscalized transactions for a fiscal day.
/// </summary>
public record FiscalReceiptSummary(
    string TransactionId,
    long GlobalReceiptNumber,
    int ReceiptCounter,
    decimal Amount,
    decimal VatAmount,
    FiscalReceiptType? ReceiptType,
    FiscalReceiptCurrency? ReceiptCurrency);

/// <summary>
/// Lists the receipt summaries for one fiscal day; the receipt type and currency may be null.
/// </summary>
public interface IFiscalReceiptDirectory
{
    /// <summary>
    /// The list is read-only and is empty when no receipts exist for the date.
    /// </summary>
    Task<IReadOnlyList<FiscalReceiptSummary>> ListAsync(DateOnly fiscalDate, CancellationToken cancellationToken = default);
}
