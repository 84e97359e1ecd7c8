namespace CalvoRia.Modules.Payments.Domain;

/// <summary>
/// Where a payment stands on its way from Soltevik through the ERP and FDMS and back. Stored as text.
/// Received → ReceiptCreated (ERP receipt) → Processing (fiscalised) → Completed (Soltevik updated).
/// </summary>
public enum PaymentWorkflowStatus
{
    Received,
    ReceiptCreated,
    Processing,
    Completed,
    ErpCreationFailed,
    FiscalizationFailed,
    GatewayUpdateFailed,
    RequiresManualReview,
    Failed_SoltevikUpdate,
    Failed_Fiscalisation,
    Failed_FiscalizationConflict,
    Reversed
}
