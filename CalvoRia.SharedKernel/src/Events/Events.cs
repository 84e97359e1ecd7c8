namespace CalvoRia.SharedKernel.Events;

/// <summary>
/// Published by SyncOrchestratorWorkflow after the Soltevik payment record has been
/// confirmed and persisted. The fan-out host reacts to this to update the ErpSyncState
/// local projection before the main ERP push workflow runs.
/// </summary>
public record PaymentIngestedEvent(Guid WorkflowId, string SoltevikPaymentId) : IIntegrationEvent;

/// <summary>
/// Carries only the workflow ID; consumers needing payment details must look them up by that ID.
/// </summary>
public record PaymentCompletedEvent(Guid WorkflowId) : IIntegrationEvent;

/// <summary>
/// Carries the QR code URL and verification code for the fiscalized payment, so consumers need no
/// further call to obtain them.
/// </summary>
public record PaymentFiscalizedEvent(
    Guid    WorkflowId,
    string  QrCodeUrl,
    string  VerificationCode) : IIntegrationEvent;


/// <summary>
/// Published by SyncOrchestratorWorkflow after a statement has been successfully
/// uploaded to Soltevik. The read host uses this to mark the local statement
/// as uploaded in the read model.
/// </summary>
public record StatementUploadedEvent(Guid WorkflowId, string SoltevikConfirmationId) : IIntegrationEvent;

/// <summary>
/// Published by SyncOrchestratorWorkflow after a customer statement has been generated.
/// The fan-out host reacts to this to create a StatementRecord projection
/// in the read model so it can broker distribution independently.
/// </summary>
public record StatementGeneratedEvent(
    Guid WorkflowId,
    int  PeriodYear,
    int  PeriodMonth) : IIntegrationEvent;

/// <summary>
/// Published after a statement document has been successfully delivered
/// to a customer via a notification channel.
/// </summary>
public record StatementDistributedEvent(
    Guid WorkflowId,
    Guid DistributionId,
    string Channel,
    string ReferenceId) : IIntegrationEvent;
