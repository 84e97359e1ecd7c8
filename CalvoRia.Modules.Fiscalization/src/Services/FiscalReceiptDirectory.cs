/*
 * Lists the receipts fiscalized on one fiscal date, read from the transaction history table and
 * projected straight into FiscalReceiptSummary records. CanReprint is true only when the history
 * row holds signed receipt JSON.
 */
using CalvoRia.Modules.Fiscalization.Application;
using CalvoRia.Modules.Fiscalization.Domain;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Summary of a fiscalized receipt
/// </summary>
public sealed record FiscalReceiptSummary(
    string TransactionId,
    long GlobalReceiptNumber,
    int ReceiptCounter,
    DateTimeOffset FiscalizedAt,
    decimal Amount,
    string QrCodeUrl,
    bool CanReprint);

/// <summary>
/// Implementation of fiscal receipt directory
/// </summary>
internal sealed class FiscalReceiptDirectory : IFiscalReceiptDirectory
{
    private readonly IFiscalizationDbContext _dbContext;

    public FiscalReceiptDirectory(IFiscalizationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<IReadOnlyList<FiscalReceiptSummary>> ListAsync(
        DateOnly fiscalDate,
        CancellationToken cancellationToken = default)
    {
        // Newest receipts come first by global receipt number, e.g. 1042, 1041, 1040, and a date
        // with no history rows gives an empty list.
        return await _dbContext.FiscalizedTransactionHistories
            .Where(h => h.FiscalDate == fiscalDate)
            .OrderByDescending(h => h.GlobalReceiptNumber)
            .Select(h => new FiscalReceiptSummary(
                h.TransactionId,
                h.GlobalReceiptNumber,
                h.ReceiptCounter,
                h.FiscalizedAt,
                h.Amount,
                h.QrCodeUrl,
                h.SignedReceiptJson != null))
            .ToListAsync(cancellationToken);
    }
}
