/*
 * Counts the payment workflows still waiting for an ERP receipt, finds the creation time of the
 * oldest, and publishes both as observable gauges. The gauges report from Current, which the base
 * class fills through ReadAsync using a service provider it supplies. While Current is null, both
 * gauges report 0.
 */
using System.Diagnostics.Metrics;
using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.SharedKernel.Telemetry;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Features.Payments;

/// <summary>Payments waiting for the ERP: received or failed at the receipt stage, not archived.</summary>
public sealed record PaymentBacklog(int Count, DateTimeOffset? OldestReceivedAt);

public interface IPaymentBacklogReader
{
    Task<PaymentBacklog> ReadAsync(CancellationToken cancellationToken = default);
}

public sealed class PaymentBacklogReader(IPaymentDbContext dbContext) : IPaymentBacklogReader
{
    public async Task<PaymentBacklog> ReadAsync(CancellationToken cancellationToken = default)
    {
        var waiting = dbContext.PaymentWorkflows.Where(w =>
            (w.Status == PaymentWorkflowStatus.Received || w.Status == PaymentWorkflowStatus.ErpCreationFailed) && w.DeletedTimestamp == null);
        var count = await waiting.CountAsync(cancellationToken);
        // The minimum is queried only when the count is above zero. The cast to long? lets
        // MinAsync return null instead of throwing on an empty set. CreatedTimestamp holds Unix
        // milliseconds, which FromUnixTimeMilliseconds converts back.
        long? oldest = count == 0 ? null : await waiting.MinAsync(w => (long?)w.CreatedTimestamp, cancellationToken);
        return new PaymentBacklog(count, oldest is null ? null : DateTimeOffset.FromUnixTimeMilliseconds(oldest.Value));
    }
}

/// <summary>Publishes the backlog as gauges on the sync meter, read every 30 seconds.</summary>
public sealed class PaymentBacklogGauges : SnapshotGaugeService<PaymentBacklog>
{
    public PaymentBacklogGauges(IServiceScopeFactory scopeFactory, ILogger<PaymentBacklogGauges> logger) : base(scopeFactory, logger)
    {
        SoltevikMeter.Meter.CreateObservableGauge("telvonex.sync.payments.backlog", () => Current?.Count ?? 0);
        // The age is in seconds from now back to the oldest waiting workflow. For example, a
        // workflow received 90 seconds ago gives 90.
        SoltevikMeter.Meter.CreateObservableGauge("telvonex.sync.payments.backlog.oldest_age", () =>
            Current?.OldestReceivedAt is { } oldest ? (DateTimeOffset.UtcNow - oldest).TotalSeconds : 0, unit: "s");
    }

    protected override Task<PaymentBacklog?> ReadAsync(IServiceProvider services, CancellationToken cancellationToken)
        => services.GetRequiredService<IPaymentBacklogReader>().ReadAsync(cancellationToken)!;
}
