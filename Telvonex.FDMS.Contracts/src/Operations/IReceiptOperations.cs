using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Results;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Receipt composition, validation, fiscalization, and submission.
/// Strict ZIMRA model: local signing then POST to server.
/// This is the only real bridge between the fluent builders and the transport layer.
/// </summary>
public interface IReceiptOperations
{
    /// <summary>
    /// Builds the receipt, immediately fiscalizes it locally (receiptGlobalNo, counters, hash, signature) so the exact bytes that will be sent
    /// are known upfront, then performs strict POST to /submitreceipt.
    /// </summary>
    Task<Result<SubmissionResult>> SubmitAsync(int deviceId, Action<IReceiptBuilder> configure, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a batch file for the given fiscal day; GetBatchStatusAsync then polls the result using
    /// the operation id it returns.
    /// </summary>
    Task<Result<BatchSubmissionResult>> SubmitBatchAsync(int deviceId, int fiscalDayNo, string fileContent, CancellationToken cancellationToken = default);
    Task<Result<BatchSubmissionResult>> GetBatchStatusAsync(int deviceId, string operationId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Runs preflight validation only; nothing is fiscalised or sent.
    /// </summary>
    Task<Result<ValidationSuccess>> ValidateAsync(int deviceId, Action<IReceiptBuilder> configure, CancellationToken cancellationToken = default);

    /// <summary>
    /// These fiscalise locally without sending; pass the returned receipt to SubmitFiscalizedAsync
    /// or EnqueueFiscalizedAsync to deliver it.
    /// </summary>
    Task<Result<FiscalizationResult>> FiscalizeInvoiceAsync(int deviceId, Action<IReceiptBuilder> configure, CancellationToken cancellationToken = default);
    Task<Result<FiscalizationResult>> FiscalizeCreditNoteAsync(int deviceId, Action<IReceiptBuilder> configure, CreditDebitNote originalReference, CancellationToken cancellationToken = default);
    Task<Result<FiscalizationResult>> FiscalizeDebitNoteAsync(int deviceId, Action<IReceiptBuilder> configure, CreditDebitNote originalReference, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a receipt that is already fiscalised, so its signed content stays as it was when it
    /// was signed.
    /// </summary>
    Task<Result<SubmissionResult>> SubmitFiscalizedAsync(int deviceId, Receipt receipt, CancellationToken cancellationToken = default);
}
