/*
 * Pulls payments newer than a stored cursor from the Soltevik service. Each one not yet known
 * becomes a PaymentWorkflow with a Received history row and a PaymentIngestedEvent, and the
 * workflows are written together with the moved cursor in one SaveChangesAsync call. A failure on
 * one payment is logged and collected rather than ending the run, and it holds the cursor back so
 * that payment is fetched again. Stage duration is recorded on every exit inside the try, and a
 * concurrency conflict on save is returned as a Conflict error instead of being thrown.
 */
using System.Diagnostics;
using System.Text.Json;
using ErrorOr;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Extensions;
using CalvoRia.SharedKernel.Models;
using CalvoRia.SharedKernel.Telemetry;

namespace CalvoRia.Modules.Payments.Features.Payments;

public class PaymentIngestionHandler
{
    private readonly IPaymentDbContext _dbContext;
    private readonly ISoltevikService _soltevikService;
    private readonly IEventPublisher<PaymentsDbContext> _eventPublisher;
    private readonly ILogger<PaymentIngestionHandler> _logger;
    /// <summary>
    /// Optional. Only used to fill the "erp" tag on the received-payments counter, where
    /// ErpMetricTag.ValueOf supplies the value, including when this is null.
    /// </summary>
    private readonly ErpMetricTag? _erpTag;

    public PaymentIngestionHandler(
        IPaymentDbContext dbContext,
        ISoltevikService soltevikService,
        IEventPublisher<PaymentsDbContext> eventPublisher,
        ILogger<PaymentIngestionHandler> logger,
        ErpMetricTag? erpTag = null)
    {
        _dbContext = dbContext;
        _soltevikService = soltevikService;
        _eventPublisher = eventPublisher;
        _logger = logger;
        _erpTag = erpTag;
    }

    /// <summary>
    /// Returns Success even when nothing was new or every payment was skipped. Errors raised inside
    /// the try come back as the Soltevik errors, a Conflict or a Failure carrying the exception
    /// message.
    /// </summary>
    public async Task<ErrorOr<Success>> ExecuteAsync(
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting payment ingestion process");

        // StartActivity returns null when nothing listens to the source, which is why every later
        // use goes through activity?.
        using var activity = SoltevikActivitySource.Source.StartActivity(
            "payment.ingestion",
            ActivityKind.Internal);

        // Started before any I/O, so each recorded stage duration covers the run up to its return,
        // including the Soltevik fetch.
        var ingestionStopwatch = Stopwatch.StartNew();

        try
        {
            var processedCount = 0;
            var ingestedIds = new List<Guid>();
            var failedIds = new List<Guid>();

            // Get the last processed PaymentId for incremental ingestion
            var lastPaymentIdConfig = await _dbContext.JobConfigurations
                .FirstOrDefaultAsync(c => c.Key == "PaymentIngestion:LastProcessedPaymentId", cancellationToken);

            Guid? lastProcessedPaymentId = null;
            // A missing row, a null value or a value that does not parse as a Guid all fall back
            // to a full ingestion with a null cursor.
            if (lastPaymentIdConfig?.Value != null && Guid.TryParse(lastPaymentIdConfig.Value, out var parsedId))
            {
                lastProcessedPaymentId = parsedId;
            }

            if (lastProcessedPaymentId.HasValue)
            {
                _logger.LogInformation("Resuming incremental ingestion from last processed PaymentId: {LastPaymentId}", lastProcessedPaymentId.Value);
            }
            else
            {
                _logger.LogInformation("No previous PaymentId found - performing full ingestion");
            }

            var newPaymentsResult = await _soltevikService.GetNewPaymentsAsync(lastProcessedPaymentId, cancellationToken);

            if (newPaymentsResult.IsError)
            {
                _logger.LogError("Failed to retrieve new payments from Soltevik: {Errors}", string.Join(", ", newPaymentsResult.Errors));
                activity?.SetStatus(ActivityStatusCode.Error);
                // Adding zero still emits a measurement carrying the error tag, so failed fetches
                // appear on the counter even though no payments are counted.
                SoltevikMeter.PaymentsIngested.Add(0, new TagList { { "result", "error" } });
                SoltevikMeter.PaymentStageDuration.Record(ingestionStopwatch.Elapsed.TotalMilliseconds, new TagList { { "stage", "ingestion" }, { "result", "error" } });
                // Returns before anything is added to the context, so the cursor row and the
                // workflow table are left as they were.
                return newPaymentsResult.Errors;
            }

            var newPayments = newPaymentsResult.Value;
            var newPaymentsList = newPayments.ToList();

            // An empty batch returns without saving, leaving the cursor row untouched.
            if (!newPaymentsList.Any())
            {
                _logger.LogInformation("No new payments found to ingest");
                SoltevikMeter.PaymentStageDuration.Record(ingestionStopwatch.Elapsed.TotalMilliseconds, new TagList { { "stage", "ingestion" }, { "result", "success" } });
                return Result.Success;
            }

            _logger.LogInformation("Found {PaymentCount} new payments to ingest", newPaymentsList.Count);

            // Filter payments that don't already have a PaymentWorkflow
            var incomingPaymentIds = newPaymentsList.Select(p => p.UniqueNo).ToList();
            // Only workflows saved by earlier runs are found here. The loop adds each workflow it
            // creates to the lookup, so a second payment in this batch with the same UniqueNo is skipped.
            var existingWorkflowIds = await _dbContext.PaymentWorkflows
                .Where(w => incomingPaymentIds.Contains(w.SoltevikPaymentId))
                .Select(w => new { w.SoltevikPaymentId, w.OriginalPaymentDataJson })
                .ToListAsync(cancellationToken);

            // Grouping guards ToDictionary against throwing when more than one workflow already
            // holds the same SoltevikPaymentId. The first row's stored payment id is the one
            // compared against.
            var existingWorkflowLookup = existingWorkflowIds
                .GroupBy(w => w.SoltevikPaymentId)
                .ToDictionary(g => g.Key, g => StoredSoltevikPaymentGuid(g.First().OriginalPaymentDataJson));

            foreach (var soltevikPayment in newPaymentsList)
            {
                try
                {
                    // Key on UniqueNo, not PaymentId.
                    if (existingWorkflowLookup.TryGetValue(soltevikPayment.UniqueNo, out var existingSoltevikPaymentId))
                    {
                        // The warning branch also covers stored JSON that yields no id and
                        // incoming payments with an empty Id, since a mismatch cannot be shown
                        // then.
                        if (existingSoltevikPaymentId is { } storedId
                            && soltevikPayment.Id != Guid.Empty
                            && storedId != soltevikPayment.Id)
                        {
                            // Two different Soltevik payments share one key: the workflow
                            // holds a different payment's reference.
                            _logger.LogError(
                                "Payment {PaymentId} (RRN {Rrn}) shares key {UniqueNo} with payment {ExistingPaymentId}, "
                                + "which is already in the workflow system. It was NOT ingested and will not reach the ERP. "
                                + "Upgrade Soltevik so each payment has its own key, then re-ingest it.",
                                soltevikPayment.Id, soltevikPayment.RRN, soltevikPayment.UniqueNo, storedId);
                        }
                        else
                        {
                            _logger.LogWarning("Payment {UniqueNo} already exists in workflow system. Skipping ingestion.", soltevikPayment.UniqueNo);
                        }
                        // Skipped payments count as neither ingested nor failed, so they never
                        // hold the cursor back or move it forward.
                        continue;
                    }

                    // Create initial PaymentWorkflow entity
                    var paymentDataJson = JsonSerializer.Serialize(soltevikPayment);
                    // The serialized payment is kept on the workflow. StoredSoltevikPaymentGuid
                    // reads the payment id back from this text when a later run meets the same
                    // UniqueNo.
                    var workflow = PaymentWorkflow.Create(
                        soltevikPayment.UniqueNo,
                        paymentDataJson,
                        soltevikPayment.AccountNumber,
                        soltevikPayment.Amount,
                        soltevikPayment.Currency);

                    _dbContext.PaymentWorkflows.Add(workflow);
                    // Stores the incoming Id, so a later duplicate in this batch goes through the
                    // same mismatch check as one found in the database.
                    existingWorkflowLookup[soltevikPayment.UniqueNo] = soltevikPayment.Id;

                    // Add history entry for ingestion
                    var historyEntry = new PaymentWorkflowHistory
                    {
                        PaymentWorkflowId = workflow.Id,
                        Timestamp = DateTimeOffset.UtcNow,
                        JobName = "PaymentIngestionHandler",
                        IsError = false,
                        Message = $"Payment ingested from SOLTEVIK. Amount: {soltevikPayment.Amount} {soltevikPayment.Currency}, RRN: {soltevikPayment.RRN}",
                        OldStatus = null,
                        NewStatus = PaymentWorkflowStatus.Received
                    };

                    // Linked through workflow.Id read before any save, in the same unit of work as
                    // the workflow.
                    _dbContext.PaymentWorkflowHistories.Add(historyEntry);

                    // Publish PaymentIngestedEvent (don't save changes yet, outbox handles it)
                    var ingestedEvent = new PaymentIngestedEvent(workflow.Id, workflow.SoltevikPaymentId);
                    _eventPublisher.Publish(ingestedEvent);

                    processedCount++;
                    ingestedIds.Add(soltevikPayment.Id);

                    _logger.LogDebug("Ingested payment {UniqueNo} (PaymentId: {PaymentId}) into workflow system and published PaymentIngestedEvent",
                        soltevikPayment.UniqueNo, soltevikPayment.Id);
                }
                catch (Exception ex)
                {
                    // Recorded by Soltevik Id so the cursor step below can keep the cursor under
                    // the earliest failure.
                    failedIds.Add(soltevikPayment.Id);
                    _logger.LogError(ex, "Failed to ingest payment {UniqueNo}", soltevikPayment.UniqueNo);
                    // Continue with next payment
                }
            }

            // With nothing ingested, no save happens here and the cursor stays where it was, even
            // if payments were skipped as duplicates.
            if (processedCount > 0)
            {
                // Never move the cursor past the earliest PaymentId that failed to ingest,
                // so a failed payment is re-fetched on the next run. Duplicates for the
                // payments ingested in this batch are avoided by the existing workflow check.
                var failureCeiling = failedIds.Count > 0 ? failedIds.Min() : (Guid?)null;
                // Ordering uses Guid.CompareTo. Example: ingested A and C, failed B, with A < B <
                // C, gives advanceable [A]. The cursor becomes A, so B and C are fetched again and
                // C is then skipped by the existing-workflow check.
                var advanceableIds = failureCeiling.HasValue
                    ? ingestedIds.Where(id => id.CompareTo(failureCeiling.Value) < 0).ToList()
                    : ingestedIds;

                // Example: failed [A] and ingested [B, C] with A < B < C leaves no id below the
                // failure.
                if (advanceableIds.Count == 0)
                {
                    // Something was ingested but nothing may move the cursor past the
                    // failure. Persist the ingested payments now and stop.
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    // Counted as received only after the save returns, so a save that throws never
                    // reaches this counter.
                    RecordReceived(processedCount);

                    _logger.LogWarning(
                        "Ingested {ProcessedCount} payments but the earliest payment in the batch failed; cursor not advanced so it is re-fetched next run.",
                        processedCount);
                    SoltevikMeter.PaymentsIngested.Add(processedCount, new TagList { { "result", "success" } });
                    SoltevikMeter.PaymentStageDuration.Record(ingestionStopwatch.Elapsed.TotalMilliseconds, new TagList { { "stage", "ingestion" }, { "result", "success" } });
                    return Result.Success;
                }

                // The largest advanceable id becomes the new cursor. With no failures, this is
                // simply the largest ingested id.
                var maxProcessedPaymentId = advanceableIds.Max();

                if (lastPaymentIdConfig == null)
                {
                    // First run: the row is created with ConcurrencyToken 1 and saved together
                    // with the workflows.
                    lastPaymentIdConfig = new JobConfiguration
                    {
                        Key = "PaymentIngestion:LastProcessedPaymentId",
                        Value = maxProcessedPaymentId.ToString(),
                        LastUpdatedAtTimestamp = DateTimeExtensions.UtcNowMilliseconds(),
                        ConcurrencyToken = 1
                    };
                    _dbContext.JobConfigurations.Add(lastPaymentIdConfig);
                }
                else
                {
                    lastPaymentIdConfig.Value = maxProcessedPaymentId.ToString();
                    lastPaymentIdConfig.LastUpdatedAtTimestamp = DateTimeExtensions.UtcNowMilliseconds();
                    // The incremented token is saved with the cursor in the same call. A
                    // DbUpdateConcurrencyException from that save is turned into a Conflict error
                    // by the handler below.
                    lastPaymentIdConfig.ConcurrencyToken++;
                }

                // Save all changes including payment workflows and last processed PaymentId
                await _dbContext.SaveChangesAsync(cancellationToken);
                RecordReceived(processedCount);

                _logger.LogInformation("Successfully ingested {ProcessedCount} payments. Last PaymentId: {LastPaymentId}",
                    processedCount, maxProcessedPaymentId);
            }

            // Also reached when processedCount is zero, so a run where every payment was skipped
            // or failed still records success with a count of zero.
            SoltevikMeter.PaymentsIngested.Add(processedCount, new TagList { { "result", "success" } });
            SoltevikMeter.PaymentStageDuration.Record(ingestionStopwatch.Elapsed.TotalMilliseconds, new TagList { { "stage", "ingestion" }, { "result", "success" } });
            return Result.Success;
        }
        catch (DbUpdateConcurrencyException concurrencyEx)
        {
            // The save threw, so this run does not move the cursor and the next run fetches from
            // the previously stored value. Workflows another instance saved are then skipped by
            // the existing-workflow check.
            _logger.LogWarning(concurrencyEx, "Concurrency conflict during payment ingestion. Another job instance may have processed payments concurrently. This will be retried.");
            activity?.SetStatus(ActivityStatusCode.Error);
            SoltevikMeter.PaymentStageDuration.Record(ingestionStopwatch.Elapsed.TotalMilliseconds, new TagList { { "stage", "ingestion" }, { "result", "error" } });
            return Error.Conflict(
                "PaymentIngestion.ConcurrencyConflict",
                "Another job instance updated the last processed RRN concurrently. Retry recommended.");
        }
        catch (Exception ex)
        {
            // Covers failures outside the per-payment loop, such as reading the cursor row,
            // querying existing workflows or saving.
            _logger.LogError(ex, "Payment ingestion process failed");
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            SoltevikMeter.PaymentStageDuration.Record(ingestionStopwatch.Elapsed.TotalMilliseconds, new TagList { { "stage", "ingestion" }, { "result", "error" } });
            return Error.Failure("PaymentIngestion.ProcessFailed", ex.Message);
        }
    }

    /// <summary>
    /// Called from both saving paths after SaveChangesAsync returns, with the number of payments
    /// ingested in the batch.
    /// </summary>
    private void RecordReceived(int count) => SoltevikMeter.PaymentsReceived.Add(count, new TagList { { "erp", ErpMetricTag.ValueOf(_erpTag) } });

    /// <summary>
    /// The Soltevik payment id the workflow was created from.
    /// </summary>
    private static Guid? StoredSoltevikPaymentGuid(string originalPaymentDataJson) => StoredPaymentData.SoltevikPaymentGuid(originalPaymentDataJson);
}
