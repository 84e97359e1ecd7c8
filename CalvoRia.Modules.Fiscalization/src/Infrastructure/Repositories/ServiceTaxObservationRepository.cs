using CalvoRia.Modules.Fiscalization.Application;
using CalvoRia.Modules.Fiscalization.Domain;
using CalvoRia.Modules.Fiscalization.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Infrastructure.Repositories;

/// <summary>
/// Persistence for the ledger of SaleLine.TaxCode values this device has actually been
/// handed. The write path is both constantly called (every sale) and never allowed to
/// fail a sale, so it upserts the small set of distinct codes a batch carries rather than
/// writing a row per line.
/// </summary>
public class ServiceTaxObservationRepository : IServiceTaxObservationRepository
{
    private readonly IFiscalizationDbContext _dbContext;
    private readonly ILogger<ServiceTaxObservationRepository> _logger;

    public ServiceTaxObservationRepository(
        IFiscalizationDbContext dbContext,
        ILogger<ServiceTaxObservationRepository> logger)
    {
        _dbContext = dbContext;
        _logger = logger;
    }

    /// <summary>
    /// Serialises the ledger's read-then-write upsert within this process. Without it two
    /// concurrent batches carrying the same unseen service code each miss the other's
    /// not-yet-saved insert and go on to insert, yielding two rows for the one key.
    ///
    /// This covers a single instance, which is also the real limit: a second application
    /// instance against the same database regresses to the old race on this path.
    /// </summary>
    private static readonly SemaphoreSlim RecordLock = new(1, 1);

    public async Task RecordAsync(IReadOnlyList<ServiceTaxSighting> sightings, CancellationToken cancellationToken = default)
    {
        // Return before taking the lock so a sale with no service codes pays no lock or database
        // cost.
        if (sightings.Count == 0)
        {
            return;
        }

        // Tracks whether WaitAsync succeeded. If the wait is cancelled it throws before the lock
        // is held, and a Release then would break the semaphore's count.
        var heldLock = false;
        try
        {
            await RecordLock.WaitAsync(cancellationToken);
            heldLock = true;

            // Codes that differ only by case form one group, and the first spelling in the group
            // becomes the key. The lookup below compares with the database's own comparison, so a
            // differently cased stored row may not match.
            foreach (var group in sightings.GroupBy(s => s.ServiceCode, StringComparer.OrdinalIgnoreCase))
            {
                // The most recent sighting for each code stands for all of them - its name,
                // rate and resolution are the best description of what this batch carried.
                var latest = group.Last();

                var existing = await _dbContext.ServiceTaxObservations
                    .FirstOrDefaultAsync(o => o.ServiceCode == group.Key, cancellationToken);

                // Works on a copy, so removing the sighting already used for the new row leaves
                // the group itself intact.
                var toApply = group.ToList();

                if (existing is null)
                {
                    existing = ServiceTaxObservation.Create(
                        group.Key,
                        latest.Description,
                        latest.DeclaredRate,
                        latest.ResolvedVia,
                        latest.ResolvedTaxName,
                        latest.ResolvedTaxId);

                    _dbContext.ServiceTaxObservations.Add(existing);

                    // Create has already stood for one sighting, so skip the latest in the
                    // Observe loop below or its count and first-seen time are taken twice.
                    toApply.RemoveAt(toApply.Count - 1);
                }

                foreach (var s in toApply)
                {
                    existing.Observe(s.Description, s.DeclaredRate, s.ResolvedVia, s.ResolvedTaxName, s.ResolvedTaxId);
                }
            }

            // One save for the whole batch, so either all the code upserts land or none do.
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            // Adopting devices stay fiscalised even when the ledger cannot be written -
            // tax resolution is unconditional and does not depend on this returning.
            _logger.LogWarning(ex, "Could not record service tax observations");
        }
        finally
        {
            if (heldLock)
            {
                RecordLock.Release();
            }
        }
    }

    /// <summary>
    /// Most frequent codes first, then by code so ties come back in a stable order.
    /// </summary>
    public Task<List<ServiceTaxObservation>> GetAllAsync(CancellationToken cancellationToken = default)
    {
        return _dbContext.ServiceTaxObservations
            .OrderByDescending(o => o.OccurrenceCount)
            .ThenBy(o => o.ServiceCode)
            .ToListAsync(cancellationToken);
    }
}
