using Telvonex.FDMS.Contracts.Data.Enums;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Requests;
using Telvonex.FDMS.Contracts.Models.Responses;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Device health verification and debugging operations.
/// </summary>
public interface IHealthOperations
{
    /// <summary>
    /// Sends a ping to FDMS using the supplied request.
    /// Healthy devices return HTTP 204 No Content.
    /// </summary>
    Task<SdkResult<PingDeviceDto>> PingAsync(
        PingRequest? request = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves the device status and fiscal day status from FDMS.
    /// </summary>
    Task<SdkResult<DeviceStatusResponse>> GetStatusAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the local device state (counters, certificate expiry, last saved fiscal day status).
    /// </summary>
    Task<SdkResult<LocalDeviceState>> GetDeviceStateAsync(
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets a diagnostic snapshot of certificate expiries, device status, and outstanding receipts.
    /// </summary>
    Task<SdkResult<FdmsDeviceHealthReport>> GetHealthReportAsync(
        CancellationToken cancellationToken = default);

    // ─── Credit / Debit Note test helpers ─────────────────────────────────────

    /// <summary>
    /// Generates, signs, and submits a throw-away <b>debit note</b> to FDMS.
    /// <para>
    /// Before submitting, the method queries the local persistence store for the
    /// original offline receipt by <paramref name="debitNoteGlobalNo"/> so that the
    /// <c>receiptCounter</c> in the <c>creditDebitNote</c> block can be set to the
    /// original's counter — as required by ZIMRA v7.2 base templates (sections 8.2 / 8.3).
    /// If no matching offline receipt is found <c>receiptCounter</c> is omitted.
    /// </para>
    /// <para>
    /// Use this for the credit-note test plan entry
    /// <c>DebitNote_WithOriginalCreditNoteMatchingPastFiscalDays</c>.
    /// </para>
    /// <para>
    /// Test-plan constraints carried over from ZIMRA v7.2 (section 7.21 and
    /// <see href="https://fdmsapidoc.zimra.co.zw/#51cf495f-7e2e-4c33-afcf-02ab9c71f18f">
    /// ZIMRA Swagger /SubmitReceipt</see> endpoint):
    /// <list type="bullet">
    ///   <item>The <c>FiscalDayNo</c> used for the debit note must equal the <c>FiscalDayNo</c>
    ///         of the original receipt (the <paramref name="debitNoteGlobalNo"/> receipt).</item>
    ///   <item>The <paramref name="originalInvoiceNo"/> must be the exact <c>receiptNo</c>
    ///         of that same original receipt.</item>
    /// </list>
    /// </para>
    /// </summary>
    /// <param name="buyerName">The buyer's business name to embed in the debit note.</param>
    /// <param name="paymentAmount">The debit amount to apply to the original invoice.</param>
    /// <param name="taxAmount">The VAT component of the debit amount.</param>
    /// <param name="originalInvoiceNo">
    /// The invoice number of the <em>original</em> receipt being debited.
    /// Must equal the <c>ReceiptNo</c> embedded in the original submission record.
    /// </param>
    /// <param name="debitNoteGlobalNo">
    /// The <b>global receipt number</b> (<c>ReceiptGlobalNo</c>) of the <em>original</em>
    /// receipt being debited.  When supplied, the FiscalDayNo for the debit note is
    /// automatically set to that receipt's fiscal day number — ensuring the two
    /// constraints above are always satisfied without manual calculation.
    /// </param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>
    /// Submission result. <c>IsSuccess</c> is <c>true</c> when ZIMRA accepted the note.
    /// </returns>
    Task<SdkResult<ReceiptSubmissionResult>> TestDebitNoteAsync(
        string buyerName,
        decimal paymentAmount,
        decimal taxAmount,
        string originalInvoiceNo,
        int debitNoteGlobalNo,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Generates, signs, and submits a throw-away <b>credit note</b> to FDMS.
    /// <para>
    /// Before submitting, the method queries the local persistence store for the
    /// original offline receipt by <paramref name="creditNoteGlobalNo"/> so that the
    /// <c>receiptCounter</c> in the <c>creditDebitNote</c> block can be set to the
    /// original's counter — as required by ZIMRA v7.2 base templates (sections 8.2 / 8.3).
    /// If no matching offline receipt is found <c>receiptCounter</c> is omitted.
    /// </para>
    /// <para>
    /// Use this for the credit-note test plan entry
    /// <c>CreditNote_WithOriginalCreditNoteMatchingPastFiscalDays</c>.
    /// </para>
    /// <para>
    /// Test-plan constraints carried over from ZIMRA v7.2 (section 7.21 and
    /// <see href="https://fdmsapidoc.zimra.co.zw/#51cf495f-7e2e-4c33-afcf-02ab9c71f18f">
    /// ZIMRA Swagger /SubmitReceipt</see> endpoint):
    /// <list type="bullet">
    ///   <item>The <c>FiscalDayNo</c> used for the credit note must equal the <c>FiscalDayNo</c>
    ///         of the original receipt (the <paramref name="creditNoteGlobalNo"/> receipt).</item>
    ///   <item>The <paramref name="originalInvoiceNo"/> must be the exact <c>receiptNo</c>
    ///         of that same original receipt.</item>
    /// </list>
    /// </para>
    /// </summary>
    /// <param name="buyerName">The buyer's business name to embed in the credit note.</param>
    /// <param name="paymentAmount">The credit amount to refund against the original invoice.</param>
    /// <param name="taxAmount">The VAT component of the credit amount.</param>
    /// <param name="originalInvoiceNo">
    /// The invoice number of the <em>original</em> receipt being credited.
    /// Must equal the <c>ReceiptNo</c> embedded in the original submission record.
    /// </param>
    /// <param name="creditNoteGlobalNo">
    /// The <b>global receipt number</b> (<c>ReceiptGlobalNo</c>) of the <em>original</em>
    /// receipt being credited.  When supplied, the FiscalDayNo for the credit note is
    /// automatically set to that receipt's fiscal day number — ensuring the two
    /// constraints above are always satisfied without manual calculation.
    /// </param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>
    /// Submission result. <c>IsSuccess</c> is <c>true</c> when ZIMRA accepted the note.
    /// </returns>
    Task<SdkResult<ReceiptSubmissionResult>> TestCreditNoteAsync(
        string buyerName,
        decimal paymentAmount,
        decimal taxAmount,
        string originalInvoiceNo,
        int creditNoteGlobalNo,
        CancellationToken cancellationToken = default);
}
