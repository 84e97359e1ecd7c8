/*
 * Declares the persistence contract the statements module depends on: queryable sets for
 * workflows, their history, distributions, outbox messages and generation checkpoints, plus one
 * asynchronous save.
 */
using CalvoRia.Modules.Statements.Domain;
using CalvoRia.SharedKernel.Events;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.Modules.Statements.Application;

/// <summary>
/// Persistence surface the statements module depends on.
/// </summary>
public interface IStatementDbContext
{
    DbSet<StatementWorkflow> StatementWorkflows { get; }
    DbSet<StatementWorkflowHistory> StatementWorkflowHistories { get; }
    DbSet<StatementDistribution> StatementDistributions { get; }
    /// <summary>
    /// Outbox messages sit on the same context, so they can be saved in the same SaveChangesAsync
    /// call as workflow changes.
    /// </summary>
    DbSet<OutboxMessage> OutboxMessages { get; }
    DbSet<StatementGenerationCheckpoint> StatementGenerationCheckpoints { get; }
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
