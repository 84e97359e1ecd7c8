/*
 * Moves a workflow that has an ERP receipt from ReceiptCreated or FiscalizationFailed to
 * Processing by fiscalising that receipt. ExecuteForWorkflowAsync checks the status and the
 * receipt id. FiscaliseAsync then takes one of three paths: it skips fiscalisation when the
 * service is disabled, reuses a fiscalisation already found for the receipt, or requests a new
 * one. The single SaveChangesAsync afterwards persists whatever status and fields were set. Unlike
 * the ERP stage, this stage has no circuit check.
 */
using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Events;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Features.Payments;

/// <summary>
/// Fiscalises a payment's ERP receipt through FDMS (ReceiptCreated → Processing) and publishes
/// <see cref="PaymentFiscalizedEvent"/>. A receipt FDMS already fiscalised is reused; with fiscalisation disabled
/// the workflow moves on without a QR code. A validation refusal halts the workflow; other failures are retryable.
/// </summary>
public class FiscalizationHandler(
    IPaymentDbContext dbContext,
    IFdmsService fdmsService,
    IEventPublisher<PaymentsDbContext> eventPublisher,
    IWorkflowFailureRecorder failure,
    ILogger<FiscalizationHandler> logger)
{
    private const string Stage = "Fiscalization";

    public async Task<ErrorOr<Success>> ExecuteForWorkflowAsync(Guid workflowId, CancellationToken cancellationToken = default)
    {
        var workflow = await dbContext.PaymentWorkflows.FindAsync([workflowId], cancellationToken);
        if (workflow is null)
            return Error.NotFound($"{Stage}.WorkflowNotFound", $"Workflow {workflowId} not found");
        // Both a valid status and a non-empty receipt id are required. A ReceiptCreated workflow
        // without an id is rejected rather than fiscalised under an empty transaction id.
        if (workflow.Status is not (PaymentWorkflowStatus.ReceiptCreated or PaymentWorkflowStatus.FiscalizationFailed)
            || string.IsNullOrEmpty(workflow.ErpTransactionId))
            return Error.Validation($"{Stage}.InvalidStatus", $"Workflow is in status {workflow.Status}, expected ReceiptCreated with an ERP receipt");

        var context = new WorkflowFailureContext(workflow, nameof(FiscalizationHandler), workflow.Status);
        var outcome = await FiscaliseAsync(workflow, context, cancellationToken);
        await dbContext.SaveChangesAsync(cancellationToken);
        return outcome;
    }

    private async Task<ErrorOr<Success>> FiscaliseAsync(PaymentWorkflow workflow, WorkflowFailureContext context, CancellationToken cancellationToken)
    {
        try
        {
            // When disabled, the workflow still reaches Processing and the event carries an empty
            // QR code URL and verification code. The workflow's QrCodeUrl and VerificationCode are
            // left as they were.
            if (!fdmsService.IsEnabled)
            {
                workflow.Status = PaymentWorkflowStatus.Processing;
                failure.RecordSuccess(context, "Fiscalisation is disabled; the payment goes on without a fiscal receipt.");
                eventPublisher.Publish(new PaymentFiscalizedEvent(workflow.Id, string.Empty, string.Empty));
                return Result.Success;
            }

            // The lookup comes first so that a rerun reuses an earlier fiscalisation of the same
            // receipt. The id check in ExecuteForWorkflowAsync ensures ErpTransactionId is
            // non-empty at this point.
            var fiscal = await fdmsService.FindExistingFiscalizationAsync(workflow.ErpTransactionId!, cancellationToken);
            if (fiscal is null)
            {
                // A missing amount becomes 0, and a missing currency or account becomes an empty
                // string. The transaction date is the workflow's creation time, not the payment
                // date.
                var result = await fdmsService.FiscalizeTransactionAsync(new FiscalizationRequestDto
                {
                    TransactionId = workflow.ErpTransactionId!,
                    Amount = workflow.Amount ?? 0m,
                    Currency = workflow.Currency ?? string.Empty,
                    TransactionDate = workflow.Created,
                    CustomerReference = workflow.AccountNumber ?? string.Empty,
                    Description = $"Soltevik payment {workflow.SoltevikPaymentId}"
                }, cancellationToken);

                if (result.IsError)
                {
                    // All error descriptions are joined into one message. For example, errors "Bad
                    // amount" and "Bad currency" give "Bad amount, Bad currency".
                    var message = string.Join(", ", result.Errors.Select(e => e.Description));
                    // Only the first error's type decides the outcome: Validation halts the
                    // workflow as terminal, and any other type leaves it retryable.
                    if (result.FirstError.Type == ErrorType.Validation)
                    {
                        await failure.RecordTerminalAsync(context, PaymentWorkflowStatus.FiscalizationFailed, message, cancellationToken);
                        return PaymentStageErrors.Refused(Stage, message);
                    }

                    await failure.RecordRetryableAsync(context, PaymentWorkflowStatus.FiscalizationFailed, message, cancellationToken: cancellationToken);
                    return PaymentStageErrors.FromDependency(Stage, result.FirstError, message);
                }

                fiscal = result.Value;
            }

            // The QR code URL and verification code are set only on this path, whether the
            // fiscalisation was reused or newly created.
            workflow.QrCodeUrl = fiscal.QrCodeUrl;
            workflow.VerificationCode = fiscal.VerificationCode;
            workflow.Status = PaymentWorkflowStatus.Processing;
            failure.RecordSuccess(context, $"Fiscalised as receipt {fiscal.GlobalReceiptNumber}.");
            logger.LogInformation("Payment {PaymentId} fiscalised as receipt {Receipt}", workflow.SoltevikPaymentId, fiscal.GlobalReceiptNumber);
            eventPublisher.Publish(new PaymentFiscalizedEvent(workflow.Id, fiscal.QrCodeUrl, fiscal.VerificationCode));
            return Result.Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Exceptions are recorded as retryable with their stack trace. A cancellation passes
            // through only when the caller's token was cancelled.
            await failure.RecordRetryableAsync(context, PaymentWorkflowStatus.FiscalizationFailed, ex.Message, ex.StackTrace, cancellationToken);
            return PaymentStageErrors.Failed(Stage, ex.Message);
        }
    }
}
