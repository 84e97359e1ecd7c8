/*
 * Moves a payment workflow from Received or ErpCreationFailed to ReceiptCreated by posting its
 * stored payment to the ERP. ExecuteForWorkflowAsync loads and checks the workflow, CreateAsync
 * does the work, and FailAsync sorts error results returned by the ERP. The workflow's changes are
 * written by the one SaveChangesAsync that follows CreateAsync. The health tracker under
 * ServiceKey blocks attempts while its circuit is open. It is given a success for each receipt and
 * a failure for each retryable error, while refusals leave it untouched.
 */
using System.Text.Json;
using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.Modules.Payments.Features.Payments.Handlers;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.Modules.Payments.Services;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Features.Payments;

/// <summary>
/// Posts a received payment to the active ERP as a receipt (Received → ReceiptCreated) and publishes
/// <see cref="ErpTransactionCreatedEvent"/>. A receipt the ERP already holds for the payment is reused. A refusal
/// (validation, unknown account, duplicate) halts the workflow as ErpCreationFailed and is reported to Soltevik as
/// permanent; other failures are retryable and reported as transient.
/// </summary>
public class ErpCreationHandler(
    IPaymentDbContext dbContext,
    IErpService erpService,
    IEventPublisher<PaymentsDbContext> eventPublisher,
    IWorkflowFailureRecorder failure,
    IErpFailureReporter failureReporter,
    IServiceHealthTracker health,
    ILogger<ErpCreationHandler> logger)
{
    private const string Stage = "ErpCreation";
    /// <summary>
    /// This is the key under which this handler checks and feeds the health tracker.
    /// </summary>
    public const string ServiceKey = "Erp";

    public async Task<ErrorOr<Success>> ExecuteForWorkflowAsync(Guid workflowId, CancellationToken cancellationToken = default)
    {
        var workflow = await dbContext.PaymentWorkflows.FindAsync([workflowId], cancellationToken);
        if (workflow is null)
            return Error.NotFound($"{Stage}.WorkflowNotFound", $"Workflow {workflowId} not found");
        // ErpCreationFailed is accepted so that a retry can rerun the stage. Any other status,
        // ReceiptCreated included, is rejected, so this handler does not post a second receipt for
        // a workflow that already has one.
        if (workflow.Status is not (PaymentWorkflowStatus.Received or PaymentWorkflowStatus.ErpCreationFailed))
            return Error.Validation($"{Stage}.InvalidStatus", $"Workflow is in status {workflow.Status}, expected Received");
        // With the circuit open, an Awaiting error is returned before any failure is recorded or
        // the workflow is touched.
        if (health.IsCircuitOpen(ServiceKey))
            return PaymentStageErrors.Awaiting(Stage, "The ERP circuit is open after repeated failures.");

        // The context takes the workflow's status as it is before this attempt.
        var context = new WorkflowFailureContext(workflow, nameof(ErpCreationHandler), workflow.Status);
        var outcome = await CreateAsync(workflow, context, cancellationToken);
        // The save runs after both success and failure, so the status changes and failure records
        // made in CreateAsync persist even when an error is returned. A cancellation that escapes
        // CreateAsync skips the save.
        await dbContext.SaveChangesAsync(cancellationToken);
        return outcome;
    }

    private async Task<ErrorOr<Success>> CreateAsync(PaymentWorkflow workflow, WorkflowFailureContext context, CancellationToken cancellationToken)
    {
        try
        {
            // A null column is deserialised from the JSON literal "null", so both a missing
            // payload and a stored null reach the terminal branch below instead of throwing.
            var payment = JsonSerializer.Deserialize<SoltevikPaymentDto>(workflow.OriginalPaymentDataJson ?? "null");
            if (payment is null)
            {
                await failure.RecordTerminalAsync(context, PaymentWorkflowStatus.ErpCreationFailed, "The stored payment data is empty.", cancellationToken);
                return PaymentStageErrors.Refused(Stage, "The stored payment data is empty.");
            }

            // The handler looks up an existing receipt by payment id and RRN before creating one.
            // A rerun therefore reuses a receipt the ERP already holds instead of posting a
            // duplicate.
            var existing = await erpService.FindExistingTransactionAsync(new ErpTransactionLookup(workflow.SoltevikPaymentId, payment.RRN), cancellationToken);
            ErpTransactionResultDto receipt;
            // This matches only a non-null result with a non-empty ErpTransactionId. An empty id
            // counts as no receipt, so a new one is created.
            if (existing is { ErpTransactionId.Length: > 0 })
            {
                logger.LogInformation("Payment {PaymentId} already has ERP receipt {Receipt}; reusing it", workflow.SoltevikPaymentId, existing.ErpTransactionId);
                receipt = existing;
            }
            else
            {
                // The workflow's amount and currency take precedence, and the stored payment's
                // values fill in only where those are null. The account number serves as both the
                // account and the customer reference.
                var created = await erpService.CreateTransactionAsync(new ErpTransactionCreateDto
                {
                    SoltevikPaymentId = workflow.SoltevikPaymentId,
                    AccountNumber = workflow.AccountNumber,
                    CustomerReference = workflow.AccountNumber,
                    Amount = workflow.Amount ?? payment.Amount,
                    Currency = workflow.Currency ?? payment.Currency,
                    TransactionDate = payment.PaymentDate,
                    PaymentMethod = payment.PaymentMethod,
                    RRN = payment.RRN,
                    ExternalReference = payment.BillNo,
                    Description = payment.Description ?? $"Soltevik payment {payment.BillNo}",
                    OriginalPaymentData = payment
                }, cancellationToken);

                // An error returned by the ERP goes through FailAsync. Only thrown exceptions
                // reach the catch below.
                if (created.IsError)
                    return await FailAsync(workflow, context, created.FirstError, cancellationToken);
                receipt = created.Value;
            }

            // Reached for a reused receipt and a new one alike, so both close the circuit's
            // failure run and publish the same event.
            health.RecordSuccess(ServiceKey);
            workflow.ErpTransactionId = receipt.ErpTransactionId;
            workflow.ErpBookedAmount = receipt.BookedAmount;
            workflow.ErpBookedCurrency = receipt.BookedCurrency;
            workflow.ErpExchangeRate = receipt.ExchangeRate;
            workflow.Status = PaymentWorkflowStatus.ReceiptCreated;
            failure.RecordSuccess(context, $"ERP receipt {receipt.ErpTransactionId} created.");
            eventPublisher.Publish(new ErpTransactionCreatedEvent(workflow.Id, receipt.ErpTransactionId));
            return Result.Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Exceptions are treated as retryable. An OperationCanceledException passes through
            // only when the caller's own token was cancelled, so a timeout-style cancellation
            // inside a call is recorded as a failure.
            health.RecordFailure(ServiceKey);
            await failure.RecordRetryableAsync(context, PaymentWorkflowStatus.ErpCreationFailed, ex.Message, ex.StackTrace, cancellationToken);
            return PaymentStageErrors.Failed(Stage, ex.Message);
        }
    }

    private async Task<ErrorOr<Success>> FailAsync(PaymentWorkflow workflow, WorkflowFailureContext context, Error error, CancellationToken cancellationToken)
    {
        // Validation, NotFound and Conflict count as a refusal: the failure is terminal, the
        // circuit is not charged, and it is reported as permanent. Any other type, such as Failure
        // or Unexpected, is charged to the circuit, retryable, and reported as transient.
        var refused = error.Type is ErrorType.Validation or ErrorType.NotFound or ErrorType.Conflict;
        if (refused)
        {
            await failure.RecordTerminalAsync(context, PaymentWorkflowStatus.ErpCreationFailed, $"The ERP refused the receipt: {error.Description}", cancellationToken);
        }
        else
        {
            health.RecordFailure(ServiceKey);
            await failure.RecordRetryableAsync(context, PaymentWorkflowStatus.ErpCreationFailed, error.Description, cancellationToken: cancellationToken);
        }

        // The report uses the payment GUID read from the stored data when one is found, otherwise
        // the workflow's payment id string.
        var paymentId = StoredPaymentData.SoltevikPaymentGuid(workflow.OriginalPaymentDataJson)?.ToString() ?? workflow.SoltevikPaymentId;
        await failureReporter.ReportAsync(paymentId,
            refused ? SoltevikErpFailureCategory.Permanent : SoltevikErpFailureCategory.Transient, error.Description, cancellationToken);
        return PaymentStageErrors.FromDependency(Stage, error, error.Description);
    }
}
