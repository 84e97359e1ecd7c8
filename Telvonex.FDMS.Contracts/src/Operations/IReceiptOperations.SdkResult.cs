using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Validation;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Fiscal receipt lifecycle operations.
/// </summary>
public interface IReceiptOperations
{
    /// <summary>
    /// Validates a receipt locally without submitting it.
    /// </summary>
    Task<ValidationResult> ValidateAsync(Receipt receipt);

    /// <summary>
    /// Submits a receipt to ZIMRA for fiscal authorisation.
    /// Transacted via an outbox pattern.
    /// </summary>
    Task<SdkResult<ReceiptSubmissionResult>> SubmitAsync(
        Receipt receipt,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates a fiscal credit or debit note against an original receipt
    /// and submits it to ZIMRA. The supplied <paramref name="creditNoteReceipt"/>
    /// must have its <see cref="Receipt.ReceiptType"/> set to
    /// <see cref="Data.Entities.FiscalInvoiceType.CreditNote"/> or
    /// <see cref="Data.Entities.FiscalInvoiceType.DebitNote"/> and must carry
    /// the <paramref name="originalInvoiceNo"/> in its
    /// <see cref="Models.Dtos.CreditDebitNoteDetails.ReceiptNo"/> field.
    /// <para>
    /// When <c>AutoEnqueueOnFailure</c> is enabled the receipt is queued for background
    /// retry, just like a regular invoice.
    /// </para>
    /// </summary>
    Task<ReceiptSubmissionResult> SubmitCreditDebitNoteAsync(
        Receipt creditNoteReceipt,
        string originalInvoiceNo,
        CancellationToken cancellationToken = default);

}
