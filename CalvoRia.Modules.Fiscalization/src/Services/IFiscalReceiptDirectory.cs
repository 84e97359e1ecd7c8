/*
 * Declares an asynchronous lookup that lists receipt summaries for a single fiscal date.
 */
using CalvoRia.Modules.Fiscalization.Infrastructure;

namespace CalvoRia.Modules.Fiscalization.Services;

public interface IFiscalReceiptDirectory
{
    Task<IReadOnlyList<FiscalReceiptSummary>> ListAsync(DateOnly fiscalDate, CancellationToken cancellationToken = default);
}
