using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Extensions;
using System.ComponentModel.DataAnnotations.Schema;

namespace CalvoRia.Modules.Fiscalization.Domain;

/// <summary>
/// Permanent fiscalization audit record for a successfully completed fiscal transaction.
/// Stores the outputs required to reprint and audit the receipt.
/// </summary>
public class FiscalizedTransactionHistory : AuditableEntity
{
    /// <summary>
    /// Transaction ID supplied by the calling client.
    /// </summary>
    public string TransactionId { get; private set; } = null!;

    /// <summary>
    /// Complete QR code URL printed on the receipt.
    /// </summary>
    public string QrCodeUrl { get; private set; } = null!;

    /// <summary>
    /// Verification code derived from the receipt signature, printed on the receipt.
    /// </summary>
    public string VerificationCode { get; private set; } = null!;

    /// <summary>
    /// Timestamp when the transaction was fiscalized (server-determined, in UTC).
    /// </summary>
    public long FiscalizedAtTimestamp { get; private set; }

    /// <summary>
    /// Domain representation of FiscalizedAtTimestamp.
    /// </summary>
    [NotMapped]
    public DateTimeOffset FiscalizedAt
    {
        // FiscalizedAt is set once in Create, when the record is built, and is stored as Unix
        // milliseconds.
        get => FiscalizedAtTimestamp.FromUnixTimeMilliseconds();
        private set => FiscalizedAtTimestamp = value.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Per fiscal day receipt number assigned by FDMS.
    /// </summary>
    public int ReceiptCounter { get; private set; }

    /// <summary>
    /// Lifetime receipt number across all fiscal days.
    /// </summary>
    public long GlobalReceiptNumber { get; private set; }

    /// <summary>
    /// Fiscal day date.
    /// </summary>
    public DateOnly FiscalDate { get; private set; }

    /// <summary>
    /// Total receipt amount including VAT.
    /// </summary>
    public decimal Amount { get; private set; }

    /// <summary>
    /// VAT amount. May be zero for zero-rated goods.
    /// </summary>
    public decimal VatAmount { get; private set; }

    /// <summary>
    /// Summary of the tax distribution applied on this invoice.
    /// </summary>
    public string TaxResolutionSummary { get; private set; } = null!;

    /// <summary>
    /// Complete signed receipt JSON submitted to FDMS SubmitReceipt.
    /// Stored for audit, compliance, and reprint purposes.
    /// </summary>
    public string SignedReceiptJson { get; private set; } = null!;

    /// <summary>
    /// Receipt identifier returned by ZIMRA in the SubmitReceipt response.
    /// Null if FDMS submission is still pending or failed.
    /// </summary>
    public long? ZimraReceiptId { get; private set; }

    /// <summary>
    /// Fiscal day number returned in the submission response.
    /// Null if FDMS submission is still pending or failed.
    /// </summary>
    public int? FiscalDayNo { get; private set; }

    /// <summary>
    /// Updates the record with successfully confirmed FDMS submission details.
    /// Fills in ZimraReceiptId and FiscalDayNo if they were null, preserving any existing data otherwise.
    /// </summary>
    public void RecordSubmission(long? zimraReceiptId, int? fiscalDayNo)
    {
        // The first positive value wins and is never overwritten afterwards; null, zero or
        // negative inputs leave the field unchanged, so repeated calls are harmless.
        if (zimraReceiptId.HasValue && zimraReceiptId > 0 && ZimraReceiptId == null)
            ZimraReceiptId = zimraReceiptId;

        // FiscalDayNo follows the same first-value-wins rule as ZimraReceiptId, so it is filled at
        // most once.
        if (fiscalDayNo.HasValue && fiscalDayNo > 0 && FiscalDayNo == null)
            FiscalDayNo = fiscalDayNo;
    }

    /// <summary>
    /// Creates a new fiscalization history record after a successful FDMS submission.
    /// </summary>
    /// <param name="transactionId">Client-supplied transaction identifier.</param>
    /// <param name="qrCodeUrl">Full verification URL for the QR code.</param>
    /// <param name="verificationCode">Verification code derived from the receipt signature.</param>
    /// <param name="receiptCounter">Per-day receipt sequence number from FDMS.</param>
    /// <param name="globalReceiptNumber">Lifetime receipt number from FDMS.</param>
    /// <param name="fiscalDate">The fiscal day this receipt belongs to.</param>
    /// <param name="amount">Total receipt amount including VAT.</param>
    /// <param name="vatAmount">VAT component of the receipt.</param>
    /// <param name="taxResolutionSummary">Tax distribution summary.</param>
    /// <param name="signedReceiptJson">Full signed receipt JSON submitted to FDMS.</param>
    public static FiscalizedTransactionHistory Create(
        string transactionId,
        string qrCodeUrl,
        string verificationCode,
        int receiptCounter,
        long globalReceiptNumber,
        DateOnly fiscalDate,
        decimal amount = 0,
        decimal vatAmount = 0,
        string? taxResolutionSummary = null,
        string? signedReceiptJson = null)
    {
        // The optional strings are stored as given, even when null, despite their non-nullable
        // declared types; amounts default to 0 when the caller omits them.
        return new FiscalizedTransactionHistory
        {
            TransactionId = transactionId,
            QrCodeUrl = qrCodeUrl,
            VerificationCode = verificationCode,
            FiscalizedAt = DateTimeOffset.UtcNow,
            ReceiptCounter = receiptCounter,
            GlobalReceiptNumber = globalReceiptNumber,
            FiscalDate = fiscalDate,
            Amount = amount,
            VatAmount = vatAmount,
            TaxResolutionSummary = taxResolutionSummary!,
            SignedReceiptJson = signedReceiptJson!
        };
    }
}
