using ErrorOr;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Renders a tax receipt (invoice) PDF for a persisted fiscal transaction.
/// </summary>
public interface IFiscalReceiptPdfGenerator
{
    /// <summary>
    /// Returns the rendered PDF along with the lifetime global receipt number.
    /// Returns an error when the transaction id isn't found.
    /// </summary>
    Task<ErrorOr<FiscalReceiptDocument>> RenderAsync(
        string transactionId,
        CancellationToken cancellationToken = default);
}
