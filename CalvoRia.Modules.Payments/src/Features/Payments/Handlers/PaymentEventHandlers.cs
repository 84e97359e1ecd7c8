using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Events;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Features.Payments.Handlers;

/// <summary>Published when a payment's ERP receipt exists; its handler fiscalises the payment.</summary>
public record ErpTransactionCreatedEvent(Guid WorkflowId, string ErpTransactionId) : IIntegrationEvent;

/// <summary>
/// Outbox: an ingested payment is posted to the ERP. Reversals are ingested first, so a reversal that reached Soltevik
/// before its payment was ingested stops the payment before it reaches the ERP.
/// </summary>
public sealed class ErpTransactionCreatorHandler(
    ErpCreationHandler handler, PaymentReversalIngestionHandler reversals, ILogger<ErpTransactionCreatorHandler> logger)
    : IIntegrationEventHandler<PaymentIngestedEvent>
{
    public async Task HandleAsync(PaymentIngestedEvent @event, CancellationToken cancellationToken = default)
    {
        await reversals.ExecuteAsync(cancellationToken);
        var result = await handler.ExecuteForWorkflowAsync(@event.WorkflowId, cancellationToken);
        if (result.IsError)
            logger.LogWarning("ERP receipt for payment {PaymentId} not created: {Error}", @event.SoltevikPaymentId, result.FirstError.Description);
    }
}

/// <summary>Outbox: a payment with an ERP receipt is fiscalised.</summary>
public sealed class PaymentFiscalizerHandler(FiscalizationHandler handler, ILogger<PaymentFiscalizerHandler> logger)
    : IIntegrationEventHandler<ErpTransactionCreatedEvent>
{
    public async Task HandleAsync(ErpTransactionCreatedEvent @event, CancellationToken cancellationToken = default)
    {
        var result = await handler.ExecuteForWorkflowAsync(@event.WorkflowId, cancellationToken);
        if (result.IsError)
            logger.LogWarning("Receipt {Receipt} not fiscalised: {Error}", @event.ErpTransactionId, result.FirstError.Description);
    }
}

/// <summary>Outbox: a fiscalised payment is reported back to Soltevik and completed.</summary>
public sealed class PaymentCompleterHandler(PaymentCompletionHandler handler, ILogger<PaymentCompleterHandler> logger)
    : IIntegrationEventHandler<PaymentFiscalizedEvent>
{
    public async Task HandleAsync(PaymentFiscalizedEvent @event, CancellationToken cancellationToken = default)
    {
        var result = await handler.ExecuteForWorkflowAsync(@event.WorkflowId, cancellationToken);
        if (result.IsError)
            logger.LogWarning("Payment workflow {WorkflowId} not completed: {Error}", @event.WorkflowId, result.FirstError.Description);
    }
}
