/*
 * Two EF Core context views: the workflow one exposes workflows, their history, error logs and
 * outbox messages, and the settlement one exposes settlement postings. Both expose job
 * configuration rows, and SaveChangesAsync commits whatever each has tracked.
 */
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Events;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.Modules.Payments.Application;

public interface IPaymentDbContext
{
    DbSet<PaymentWorkflow> PaymentWorkflows { get; }
    DbSet<PaymentWorkflowHistory> PaymentWorkflowHistories { get; }
    DbSet<JobConfiguration> JobConfigurations { get; }
    DbSet<WorkflowErrorLog> WorkflowErrorLogs { get; }
    DbSet<OutboxMessage> OutboxMessages { get; }
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}

public interface IProcessorSettlementDbContext
{
    DbSet<ProcessorSettlementPosting> ProcessorSettlementPostings { get; }
    DbSet<JobConfiguration> JobConfigurations { get; }
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
