using CalvoRia.Modules.Fiscalization.Domain;
using CalvoRia.SharedKernel.Events;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.Modules.Fiscalization.Application;

/// <summary>
/// Per-module DbContext abstraction for the fiscalization module.
/// Restricts handler dependencies to this module's own write-side EF Core context.
/// </summary>
public interface IFiscalizationDbContext
{
    /// <summary>
    /// Exposes only this module's sets; saving through SaveChangesAsync commits entity changes and
    /// OutboxMessages together in one call.
    /// </summary>
    DbSet<FiscalDayWorkflow> FiscalDayWorkflows { get; }
    DbSet<FiscalDayWorkflowHistory> FiscalDayWorkflowHistories { get; }
    DbSet<FiscalizedTransactionHistory> FiscalizedTransactionHistories { get; }
    DbSet<ServiceTaxObservation> ServiceTaxObservations { get; }
    DbSet<OutboxMessage> OutboxMessages { get; }
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
