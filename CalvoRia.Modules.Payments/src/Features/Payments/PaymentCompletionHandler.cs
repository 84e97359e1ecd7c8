using System.Diagnostics;
using System.Text.Json;
using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Telemetry;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.Extensions.Logging;
using CalvoRia.Modules.Payments.Domain;

namespace CalvoRia.Modules.Payments.Features.Payments;

public class PaymentCompletionHandler
{
    private const string Stage = "PaymentCompletion";

    private readonly IPaymentDbContext _dbContext;
    private readonly ISoltevikService _soltevikService;
    private readonly IFdmsService _fdmsService;
    private readonly IEventPublisher<PaymentsDbContext> _eventPublisher;
    private readonly IWorkflowFailureRecorder _failure;
    private readonly ILogger<PaymentCompletionHandler> _logger;

    public PaymentCompletionHandler(
        IPaymentDbContext dbContext,
        ISoltevikService soltevikService,
        IFdmsService fdmsService,
        IEventPublisher<PaymentsDbContext> eventPublisher,
        IWorkflowFailureRecorder failure,
        ILogger<PaymentCompletionHandler> logger)
    {
        _dbContext = dbContext;
        _soltevikService = soltevikService;
        _fdmsService = fdmsService;
        _eventPublisher = eventPublisher;
        _failure = failure;
        _logger = logger;
    }

    /// <summary>
    /// Completes the payment for a reloaded workflow (queue-driven). Returns the
    /// conclusion for the stage: success, awaiting (fiscal outcome still pending at
    /// ZIMRA), terminal, or retryable. Unexpected exceptions are returned as a failure.
    /// </summary>
    public async Task<ErrorOr<Success>> ExecuteForWorkflowAsync(Guid workflowId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting payment completion for workflow {WorkflowId}", workflowId);

        using var activity = SoltevikActivitySource.Source.StartActivity("payment.completion", ActivityKind.Internal);
        activity?.SetTag("workflow.id", workflowId);
        var sw = Stopwatch.StartNew();

        try
        {
            var workflow = await _dbContext.PaymentWorkflows.FindAsync([workflowId], cancellationToken);

            if (workflow is null)
            {
                _logger.LogWarning("Workflow {WorkflowId} not found", workflowId);
                return Error.NotFound("PaymentCompletion.WorkflowNotFound", $"Workflow {workflowId} not found");
            }

            if (workflow.Status != PaymentWorkflowStatus.Processing)
            {
                _logger.LogWarning("Workflow {WorkflowId} is in status {Status}, cannot complete",
                    workflowId, workflow.Status);
                return Error.Validation(
                    "PaymentCompletion.InvalidStatus",
                    $"Workflow is in status {workflow.Status}, expected Processing");
            }

            // With fiscalisation enabled a QR code is required up front; with it disabled the
            // workflow may continue and the fiscal update sends an empty QR code.
            if (string.IsNullOrEmpty(workflow.QrCodeUrl) && _fdmsService.IsEnabled)
            {
                _logger.LogWarning("Workflow {WorkflowId} has no QR code URL", workflowId);
                return Error.Validation("PaymentCompletion.MissingQrCodeUrl", "Workflow has no QR code URL");
            }

            ErrorOr<Success> completion = await ProcessWorkflowAsync(workflow, cancellationToken);
            // Saved before the error check so the status written by the failure recorder inside
            // ProcessWorkflowAsync persists even when completion did not succeed; a success path
            // saves the completed status the same way.
            await _dbContext.SaveChangesAsync(cancellationToken);

            if (completion.IsError)
            {
                _logger.LogWarning(
                    "Payment completion did not complete for workflow {WorkflowId}; it is now {Status}: {Error}",
                    workflowId, workflow.Status, completion.FirstError.Description);

                activity?.SetStatus(ActivityStatusCode.Error, completion.FirstError.Description);
                SoltevikMeter.PaymentsCompleted.Add(1, new TagList { { "result", "error" } });
                SoltevikMeter.PaymentStageDuration.Record(sw.Elapsed.TotalMilliseconds,
                    new TagList { { "stage", "completion" }, { "result", "error" } });
                return completion.Errors;
            }

            _logger.LogInformation("Payment completion finished for workflow {WorkflowId}", workflowId);
            SoltevikMeter.PaymentsCompleted.Add(1, new TagList { { "result", "success" } });
            SoltevikMeter.PaymentStageDuration.Record(sw.Elapsed.TotalMilliseconds,
                new TagList { { "stage", "completion" }, { "result", "success" } });
            return Result.Success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Payment completion failed for workflow {WorkflowId}", workflowId);
            activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
            SoltevikMeter.PaymentsCompleted.Add(1, new TagList { { "result", "error" } });
            SoltevikMeter.PaymentStageDuration.Record(sw.Elapsed.TotalMilliseconds,
                new TagList { { "stage", "completion" }, { "result", "error" } });
            // Exceptions here are those that escape ProcessWorkflowAsync's own catch, such as a
            // failure while saving; no failure status is recorded for them in this handler.
            return Error.Failure("PaymentCompletion.ProcessFailed", ex.Message);
        }
    }

    /// <summary>
    /// Extracts the invoice number and fiscal delivery status and, when they are valid,
    /// updates Soltevik. Saving the changes is left to the caller.
    /// </summary>
    private async Task<ErrorOr<Success>> ProcessWorkflowAsync(PaymentWorkflow workflow, CancellationToken cancellationToken)
    {
        // Captures the status at entry, which the earlier check has already required to be
        // Processing.
        var failureContext = new WorkflowFailureContext(workflow, nameof(PaymentCompletionHandler), workflow.Status);

        try
        {
            string? invoiceNumber = null;
            Guid? soltevikPaymentId = null;

            if (!string.IsNullOrEmpty(workflow.OriginalPaymentDataJson))
            {
                // Throws on malformed JSON; a BillNo that is not a JSON string makes GetString
                // throw as well, and both land in the retryable catch below.
                var paymentData = JsonSerializer.Deserialize<JsonElement>(workflow.OriginalPaymentDataJson);
                if (paymentData.TryGetProperty("BillNo", out var billno))
                {
                    invoiceNumber = billno.GetString();
                }

                // Id must be a JSON string holding a non-empty GUID; a numeric Id, an unparsable
                // string or an all-zero GUID all leave soltevikPaymentId null.
                if (paymentData.TryGetProperty("Id", out var idElement)
                    && idElement.ValueKind == JsonValueKind.String
                    && idElement.TryGetGuid(out var parsedId)
                    && parsedId != Guid.Empty)
                {
                    soltevikPaymentId = parsedId;
                }
            }

            // Checked before any external call, so a payment without a bill number is refused
            // without contacting ZIMRA or Soltevik.
            if (string.IsNullOrEmpty(invoiceNumber))
            {
                _failure.RecordValidation(
                    failureContext,
                    PaymentWorkflowStatus.Failed_SoltevikUpdate,
                    "BillNo is missing from original payment data. Cannot submit tax invoice without a bill number.");
                return PaymentStageErrors.Refused(Stage, "BillNo is missing from original payment data.");
            }

            // Check fiscal delivery outcome before sending Soltevik-Update.
            // Gated on IsEnabled: when fiscalisation is disabled we have no delivery
            // to check and must not demand a QR code.
            if (_fdmsService.IsEnabled && !string.IsNullOrEmpty(workflow.QrCodeUrl) && !string.IsNullOrEmpty(workflow.ErpTransactionId))
            {
                // Only reached when fiscalisation is enabled and both the QR code and the ERP
                // transaction id are present; a workflow without an ERP transaction id skips the
                // delivery check entirely.
                var delivery = await _fdmsService.GetFiscalDeliveryAsync(workflow.ErpTransactionId, cancellationToken);
                // A pending delivery stops before anything is sent to Soltevik, so a receipt not yet
                // accepted is never reported as fiscalised.
                if (delivery.State == FiscalDeliveryState.Pending)
                {
                    // Neither a success (which would publish a lying receipt) nor a
                    // failure (the acceptance may still land): record it as awaiting.
                    _failure.RecordAwaiting(
                        failureContext,
                        PaymentWorkflowStatus.Failed_Fiscalisation,
                        delivery.Detail ?? "Waiting for ZIMRA to accept the fiscal receipt.");
                    return PaymentStageErrors.Awaiting(Stage,
                        delivery.Detail ?? "Waiting for ZIMRA to accept the fiscal receipt.");
                }

                // Any state other than Pending or Failed falls through and the payment proceeds to
                // the posting report and fiscal update.
                if (delivery.State == FiscalDeliveryState.Failed)
                {
                    await _failure.RecordTerminalAsync(
                        failureContext,
                        PaymentWorkflowStatus.Failed_Fiscalisation,
                        $"{delivery.Detail} The fiscal QR code was NOT sent to Soltevik; an operator must resolve the fiscal receipt with ZIMRA before this payment can complete.",
                        cancellationToken);
                    return PaymentStageErrors.Refused(Stage, $"{delivery.Detail} The fiscal QR code was NOT sent to Soltevik.");
                }
            }

            // The ERP posting report must carry the Soltevik payment Id; without it the
            // report is refused.
            if (!string.IsNullOrEmpty(workflow.ErpTransactionId) && workflow.SoltevikUpdatedAt is null)
            {
                // A missing Id is refused only when a posting report is still due; with no ERP
                // transaction id, or once SoltevikUpdatedAt is set, the fiscal update goes ahead
                // with a null PaymentId.
                if (soltevikPaymentId is null)
                {
                    _failure.RecordValidation(
                        failureContext,
                        PaymentWorkflowStatus.Failed_SoltevikUpdate,
                        "Soltevik payment Id is missing from original payment data. Cannot report the ERP posting without it.");
                    return PaymentStageErrors.Refused(Stage, "Soltevik payment Id is missing from original payment data.");
                }

                // Whitespace-only currency counts as not booked, so amount, currency and exchange
                // rate are then all sent as null together.
                var booked = !string.IsNullOrWhiteSpace(workflow.ErpBookedCurrency);
                if (!booked && workflow.ErpBookedAmount.HasValue)
                {
                    // Reporting the booked figures without their currency would make the
                    // report fail over an already-posted payment. Report without the figures instead.
                    _logger.LogWarning(
                        "The ERP booked payment {PaymentId} as {BookedAmount} without naming the currency; reporting the posting to Soltevik without the booked figures.",
                        workflow.SoltevikPaymentId, workflow.ErpBookedAmount);
                }

                var postingReport = new SoltevikErpPostingDto
                {
                    PaymentId = soltevikPaymentId.Value.ToString(),
                    ErpReference = workflow.ErpTransactionId,
                    // A booked amount without its own currency is meaningless — report
                    // both or neither.
                    BookedAmount = booked ? workflow.ErpBookedAmount : null,
                    BookedCurrency = booked ? workflow.ErpBookedCurrency : null,
                    ExchangeRate = booked ? workflow.ErpExchangeRate : null,
                    PostedAt = workflow.LastAttemptedAt
                };
                var postingResult = await _soltevikService.ReportErpPostingAsync(postingReport, cancellationToken);
                // Only this one error code is tolerated; every other posting error records a
                // retryable failure and ends the stage before the fiscal update is attempted.
                if (postingResult.IsError && postingResult.FirstError.Code == "Soltevik.ErpPostingUnsupported")
                {
                    // Forward-compatibility, not an error: a Soltevik that predates the
                    // endpoint cannot accept the report — retrying can never reach it,
                    // so do not block the payment. Upgrade Soltevik to receive it.
                    _logger.LogWarning(
                        "Soltevik does not accept ERP posting reports yet; skipping for payment {PaymentId}. Upgrade Soltevik to receive them.",
                        workflow.SoltevikPaymentId);
                }
                else if (postingResult.IsError)
                {
                    await _failure.RecordRetryableAsync(
                        failureContext,
                        PaymentWorkflowStatus.Failed_SoltevikUpdate,
                        string.Join(", ", postingResult.Errors.Select(e => e.Description)),
                        cancellationToken: cancellationToken);
                    return PaymentStageErrors.FromDependency(Stage, postingResult.FirstError,
                        string.Join(", ", postingResult.Errors.Select(e => e.Description)));
                }
            }

            var fiscalization = new FiscalizationUpdateDto
            {
                BillNo = invoiceNumber,
                QrCodeUrl = workflow.QrCodeUrl ?? string.Empty,
                VerificationCode = workflow.VerificationCode ?? string.Empty,
                PaymentId = soltevikPaymentId
            };

            var soltevikResult = await _soltevikService.UpdatePaymentFiscalizationAsync(fiscalization, workflow.Id, cancellationToken);
            if (soltevikResult.IsError)
            {
                var firstError = soltevikResult.Errors[0];
                var combinedSoltevikErrors = string.Join(", ", soltevikResult.Errors.Select(e => e.Description));

                // Only the first error's code decides between terminal and retryable; later errors
                // in the list only contribute to the combined description.
                if (firstError.Code == "Soltevik.FiscalizationConflict")
                {
                    // Soltevik already holds a different fiscal or invoice number
                    // for this payment. That needs a person to reconcile, not a retry — a
                    // retry can only conflict again and hide the mismatch. The conflict code
                    // survives into the workflow status so an operator can filter for these.
                    SoltevikMeter.FiscalizationConflicts.Add(1);
                    await _failure.RecordTerminalAsync(
                        failureContext,
                        PaymentWorkflowStatus.Failed_FiscalizationConflict,
                        firstError.Description,
                        cancellationToken);
                    // Returns a plain Conflict error rather than a PaymentStageErrors result,
                    // unlike the other failure paths in this method.
                    return Error.Conflict("PaymentCompletion.FiscalizationConflict", firstError.Description);
                }

                // Any Soltevik error other than a conflict is treated as retryable, with all error
                // descriptions joined by ", ".
                await _failure.RecordRetryableAsync(
                    failureContext,
                    PaymentWorkflowStatus.Failed_SoltevikUpdate,
                    combinedSoltevikErrors,
                    cancellationToken: cancellationToken);
                return PaymentStageErrors.FromDependency(Stage, firstError, combinedSoltevikErrors);
            }

            // Marked as updated before MarkCompleted, so if completion is refused the updated
            // timestamp is still set and a retry skips the ERP posting report.
            workflow.MarkSoltevikUpdated();

            var completionResult = workflow.MarkCompleted();
            if (completionResult.IsError)
            {
                var markError = string.Join(", ", completionResult.Errors.Select(e => e.Description));
                await _failure.RecordRetryableAsync(
                    failureContext,
                    PaymentWorkflowStatus.Failed_SoltevikUpdate,
                    $"Failed to mark workflow as completed: {markError}",
                    cancellationToken: cancellationToken);
                // The fiscal update has already reached Soltevik at this point; a retry sends it
                // again with the same bill number, QR code and verification code.
                return PaymentStageErrors.Failed(Stage, $"Failed to mark workflow as completed: {markError}");
            }

            var paymentCompletedEvent = new PaymentCompletedEvent(workflow.Id);
            // Published only after MarkCompleted succeeds, so the event never announces a workflow
            // that did not reach its completed state.
            _eventPublisher.Publish(paymentCompletedEvent);

            _failure.RecordSuccess(failureContext, "Successfully updated Soltevik with fiscalization details. Payment workflow completed.");
            _logger.LogInformation("Successfully completed payment workflow for payment {PaymentId}.", workflow.SoltevikPaymentId);
            return Result.Success;
        }
        catch (Exception ex)
        {
            // An exception here, including a JSON parse error from malformed
            // OriginalPaymentDataJson, is recorded as retryable rather than terminal, so the
            // workflow status is set before the caller saves.
            await _failure.RecordRetryableAsync(
                failureContext,
                PaymentWorkflowStatus.Failed_SoltevikUpdate,
                ex.Message,
                ex.StackTrace,
                cancellationToken);
            return PaymentStageErrors.Failed(Stage, ex.Message);
        }
    }
}
