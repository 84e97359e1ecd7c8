using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Extensions;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Features.Payments;

/// <summary>
/// Fetches payment reversals from Soltevik after the stored cursor (<c>PaymentReversalIngestion:LastProcessedReversalId</c>)
/// and applies each to its payment's workflow: the reversal is recorded and the workflow becomes Reversed, which stops
/// any stage still due. A reversal already applied is skipped; one whose payment is not ingested yet is kept: the
/// cursor never moves past the earliest such reversal, so it is fetched again and applied once its payment is in.
/// </summary>
public class PaymentReversalIngestionHandler(
    IPaymentDbContext dbContext,
    ISoltevikService soltevikService,
    ILogger<PaymentReversalIngestionHandler> logger)
{
    public const string CursorKey = "PaymentReversalIngestion:LastProcessedReversalId";

    public async Task<ErrorOr<Success>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var cursor = await dbContext.JobConfigurations.FirstOrDefaultAsync(c => c.Key == CursorKey, cancellationToken);
        Guid? after = Guid.TryParse(cursor?.Value, out var parsed) ? parsed : null;

        var fetched = await soltevikService.GetPaymentReversalsAsync(after, cancellationToken);
        if (fetched.IsError)
            return fetched.Errors;

        var reversals = fetched.Value.ToList();
        if (reversals.Count == 0)
            return Result.Success;

        var applied = 0;
        var waiting = new List<Guid>();
        foreach (var reversal in reversals)
        {
            var workflows = await dbContext.PaymentWorkflows
                .Where(w => w.SoltevikPaymentId == reversal.UniqueNo || w.SoltevikPaymentId == reversal.PaymentId.ToString())
                .ToListAsync(cancellationToken);
            var workflow = workflows.FirstOrDefault();
            if (workflow is null)
            {
                logger.LogWarning("Reversal {ReversalId} names payment {PaymentId} ({UniqueNo}), which this engine has not ingested yet; kept for a later run",
                    reversal.Id, reversal.PaymentId, reversal.UniqueNo);
                waiting.Add(reversal.Id);
                continue;
            }

            if (workflow.SoltevikReversalRequestId is not null)
                continue;

            var oldStatus = workflow.Status;
            workflow.SoltevikReversalRequestId = reversal.Id;
            workflow.ReversalCategory = reversal.Category;
            workflow.ReversalReason = reversal.Reason;
            workflow.ReversedAtTimestamp = reversal.ReversedAt.ToUnixTimeMilliseconds();
            workflow.Status = PaymentWorkflowStatus.Reversed;
            dbContext.PaymentWorkflowHistories.Add(new PaymentWorkflowHistory
            {
                PaymentWorkflowId = workflow.Id,
                Timestamp = DateTimeOffset.UtcNow,
                JobName = nameof(PaymentReversalIngestionHandler),
                Message = $"Payment reversed on Soltevik ({reversal.Category}): {reversal.Reason}",
                OldStatus = oldStatus,
                NewStatus = PaymentWorkflowStatus.Reversed
            });
            applied++;
        }

        // As for payment ingestion: the cursor only moves over reversals that sort below the earliest waiting one.
        Guid? ceiling = waiting.Count > 0 ? waiting.Min() : null;
        var passed = reversals.Select(r => r.Id).Where(id => ceiling is null || id.CompareTo(ceiling.Value) < 0).ToList();
        if (passed.Count > 0)
        {
            var last = passed.Max().ToString();
            if (cursor is null)
            {
                dbContext.JobConfigurations.Add(new JobConfiguration
                {
                    Key = CursorKey, Value = last, LastUpdatedAtTimestamp = DateTimeExtensions.UtcNowMilliseconds(), ConcurrencyToken = 1
                });
            }
            else
            {
                cursor.Value = last;
                cursor.LastUpdatedAtTimestamp = DateTimeExtensions.UtcNowMilliseconds();
                cursor.ConcurrencyToken++;
            }
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        logger.LogInformation("Applied {Applied} of {Count} payment reversals", applied, reversals.Count);
        return Result.Success;
    }
}
