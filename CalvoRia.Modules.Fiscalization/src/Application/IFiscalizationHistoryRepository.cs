using CalvoRia.Modules.Fiscalization.Domain;

namespace CalvoRia.Modules.Fiscalization.Application;

/// <summary>
/// Repository contract for querying fiscalization history by transaction ID.
/// Provides optimized reads for idempotency checking before submission to FDMS.
/// </summary>
public interface IFiscalizationHistoryRepository
{
    /// <summary>
    /// Finds a fiscalization history record by transaction ID.
    /// Returns the record if one exists, null otherwise.
    /// Used for idempotency checking before submitting to FDMS.
    /// </summary>
    Task<FiscalizedTransactionHistory?> FindByTransactionIdAsync(
        string transactionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Adds a new fiscalization history record to storage.
    /// Must be called when a successfully fiscalized transaction needs to be recorded.
    /// </summary>
    Task AddAsync(
        FiscalizedTransactionHistory history,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds a fiscalization history record by its lifetime global receipt number.
    /// Returns null if no record matches.
    /// </summary>
    Task<FiscalizedTransactionHistory?> FindByGlobalReceiptNumberAsync(
        long globalReceiptNumber,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Persists pending changes to storage.
    /// </summary>
    Task SaveChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves all fiscalized transactions for a specific fiscal day.
    /// Used during fiscal day closure to aggregate transaction data for reporting.
    /// </summary>
    Task<List<FiscalizedTransactionHistory>> GetByFiscalDateAsync(
        DateOnly fiscalDate,
        CancellationToken cancellationToken = default);
}
