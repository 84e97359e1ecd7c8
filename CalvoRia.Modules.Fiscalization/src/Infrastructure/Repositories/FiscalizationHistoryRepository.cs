/*
 * Reads and writes fiscalised transaction history rows through the module's database context. Rows
 * are looked up by transaction id, global receipt number or fiscal date.
 */
using CalvoRia.Modules.Fiscalization.Application;
using CalvoRia.Modules.Fiscalization.Domain;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.Modules.Fiscalization.Infrastructure.Repositories;


public class FiscalizationHistoryRepository : IFiscalizationHistoryRepository
{
    private readonly IFiscalizationDbContext _dbContext;

    public FiscalizationHistoryRepository(IFiscalizationDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Returns null when no row has this transaction id.
    /// </summary>
    public async Task<FiscalizedTransactionHistory?> FindByTransactionIdAsync(string transactionId, CancellationToken cancellationToken = default)
    {
        return await _dbContext.FiscalizedTransactionHistories
            .FirstOrDefaultAsync(h => h.TransactionId == transactionId, cancellationToken);
    }

    /// <summary>
    /// Saves straight away, so each call is its own round trip. It also persists any other pending
    /// changes tracked by the same context.
    /// </summary>
    public async Task AddAsync(FiscalizedTransactionHistory history, CancellationToken cancellationToken = default)
    {
        _dbContext.FiscalizedTransactionHistories.Add(history);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<FiscalizedTransactionHistory?> FindByGlobalReceiptNumberAsync(long globalReceiptNumber, CancellationToken cancellationToken = default)
    {
        return await _dbContext.FiscalizedTransactionHistories
            .FirstOrDefaultAsync(h => h.GlobalReceiptNumber == globalReceiptNumber, cancellationToken);
    }

    /// <summary>
    /// Persists changes to entities already loaded through this context, for example a row returned
    /// by one of the Find methods and then modified.
    /// </summary>
    public Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Returns an empty list, not null, when nothing was fiscalised on that date.
    /// </summary>
    public async Task<List<FiscalizedTransactionHistory>> GetByFiscalDateAsync(DateOnly fiscalDate, CancellationToken cancellationToken = default)
    {
        return await _dbContext.FiscalizedTransactionHistories
            .Where(h => h.FiscalDate == fiscalDate)
            .ToListAsync(cancellationToken);
    }
}
