using CalvoRia.SharedKernel.Models;
using ErrorOr;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Interface for Soltevik payment gateway integration.
/// This layer is responsible for retrieving and updating Soltevik data only.
/// Business rules and validation logic are handled by module-level services.
/// </summary>
public interface ISoltevikService
{
    /// <summary>
    /// Gets new payments from Soltevik after the specified ID.
    /// If no ID is provided, retrieves all available payments.
    /// </summary>
    /// <param name="afterId">Optional payment ID to start from.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of new payments or error details.</returns>
    Task<ErrorOr<IEnumerable<SoltevikPaymentDto>>> GetNewPaymentsAsync(Guid? afterId = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets new payment reversals from Soltevik after the specified ID.
    /// If no ID is provided, retrieves all available reversals.
    /// </summary>
    /// <param name="afterId">Optional reversal ID to start from.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>List of new payment reversals or error details.</returns>
    Task<ErrorOr<IEnumerable<SoltevikReversalDto>>> GetPaymentReversalsAsync(Guid? afterId = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Updates fiscalization details for a specific payment in Soltevik.
    /// </summary>
    /// <param name="fiscalizationDetails">Fiscalization details to update.</param>
    /// <param name="idempotencyKey">
    /// The workflow's STABLE idempotency key, sent as the <c>Idempotency-Key</c> header.
    /// Must be identical across retries, and must NOT be the per-run command id.
    /// </param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Success or error details.</returns>
    Task<ErrorOr<Success>> UpdatePaymentFiscalizationAsync(FiscalizationUpdateDto fiscalizationDetails, Guid idempotencyKey, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets processor settlements (Stanbic, IPS, etc.) from Soltevik after the
    /// specified cursor. Settlements are cumulative per tender and replace rather
    /// than add, so a restatement of an existing tender simply overwrites it.
    /// A null cursor returns every settlement the backend retains.
    /// </summary>
    Task<ErrorOr<IReadOnlyList<SoltevikProcessorSettlementDto>>> GetProcessorSettlementsAsync(
        Guid? afterId = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports a structured ERP posting result to Soltevik.
    /// Each call carries one outcome — a receipt id on success (<see cref="SoltevikErpPostingDto.ErpReference"/>),
    /// or a failure category. Exactly one applies.
    /// </summary>
    /// <param name="posting">The posting result to report.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Success or error details.</returns>
    Task<ErrorOr<Success>> ReportErpPostingAsync(SoltevikErpPostingDto posting, CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports a categorized ERP posting failure to Soltevik.
    /// Use when posting fails without a receipt id — clears the attempt if retryable
    /// or marks it failed if permanent.
    /// </summary>
    /// <param name="failure">The categorized failure to report.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Success or error details.</returns>
    Task<ErrorOr<Success>> ReportErpFailureAsync(SoltevikErpFailureDto failure, CancellationToken cancellationToken = default);

    /// <summary>
    /// Submits a Soltevik bill to the ERP. Soltevik generates the bill's documentNumber;
    /// Syncit maps the ERP's response onto up to three known transaction lines —
    /// debit VAT (<c>BillDebitVatId</c>), credit VAT (<c>BillCreditVatId</c>), and
    /// main amount (<c>TransactionId</c>).
    /// Do NOT generate a documentNumber yourself; send it empty and let Soltevik set it.
    /// </summary>
    /// <param name="billData">Bill data without a documentNumber.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Success or error details.</returns>
    Task<ErrorOr<Success>> SubmitBillAsync(SoltevikBillSubmissionDto billData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Submits multiple Soltevik bills in a single chunked call.
    /// Lookup/infrastructure failures are top-level errors; per-bill business failures
    /// come back in the result.
    /// </summary>
    /// <param name="bills">Bills without documentNumbers.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>One result per bill in request order, or an error.</returns>
    Task<ErrorOr<SoltevikBulkBillResult>> SubmitBillsAsync(
        IReadOnlyList<SoltevikBillSubmissionDto> bills,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Syncs a page of the resyncable tenant directory. Large directories advance by
    /// submitting successive pages and finalizing once after all pages succeed.
    /// </summary>
    /// <param name="syncGeneration">Stable unique positive directory generation for the pass.</param>
    Task<ErrorOr<SoltevikAccountSyncResult>> SubmitAccountsAsync(
        IReadOnlyList<SoltevikAccountSubmissionDto> accounts,
        long syncGeneration,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activates a generation only after its final manifest page has been submitted.
    /// Repeating the current generation succeeds; a stale generation is rejected.
    /// </summary>
    Task<ErrorOr<Success>> FinalizeAccountSyncAsync(
        long syncGeneration,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a chunk of currency rates to the soltevik backend's staging table. Holiday
    /// rows are deliberately excluded at the call site (the batch may be empty if every
    /// in-window rate is a holiday, and the call still succeeds). Per the SKU: sends NOT
    /// cleared against the ERP ledger, single-weekend lookback,
    /// first-write-wins inside the stored procedure, "rate unavailable" if USD drops out
    /// of window - the staging call has no draining logic.
    /// </summary>
    /// <returns>The stored procedure's STAGED scalar (rows where UploadStatus = 'VALID').</returns>
    Task<ErrorOr<int>> SubmitCurrencyRatesAsync(IReadOnlyList<SoltevikRateSubmissionDto> rates, CancellationToken cancellationToken = default);

    /// <summary>
    /// Submits tax invoices to the soltevik billing backend for a completed tax-enabled counter
    /// collection. One execution per counter item. Per the SKU: success means the soltevik backend
    /// saved, seeded stock, linked USD components and wrote the journal as configured —
    /// EXCLUDING ERP document authority and EXCLUDING counter-ledger posting.
    /// </summary>
    Task<ErrorOr<Success>> SubmitTaxInvoiceAsync(
        SoltevikTaxInvoiceDto taxInvoice,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports the outcome of one monthly end-of-day counter-reconciliation run
    /// (<c>spCashupCreate_V1</c>).
    /// </summary>
    /// <returns>Success when the run — including zero sale rows matched — completed.</returns>
    Task<ErrorOr<Success>> CloseDayAsync(
        SoltevikReconciliationDto reconciliationData,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Reports secret-free ERP state and current feed heads to the monitor. The
    /// operational loop (CalDAV speaking to the Dalrofen envelope) is NOT in
    /// this report — that's the supervisor's heartbeat file.
    /// </summary>
    Task<ErrorOr<Success>> ReportSyncStatusAsync(
        SoltevikSyncStatusReport report,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets per-instance capability flags from Soltevik's
    /// <c>GET /api/v1/instances/{instanceId}/sync/capabilities</c> endpoint. Keys
    /// are camelCase wire strings (<c>account</c>, <c>billing</c>,
    /// <c>settlement</c>, <c>rate</c>, <c>reconciliation</c>, <c>payment</c>); values are the
    /// bool from the response.
    /// </summary>
    Task<ErrorOr<IReadOnlyDictionary<string, bool>>> GetSyncCapabilitiesAsync(
        string instanceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Asks Soltevik for its current authoritative installer manifest for the supplied
    /// instance. Does not stream bytes, own a cache, compare hashes, or prepare an updater.
    /// </summary>
    Task<ErrorOr<SyncUpdateManifest>> GetSyncUpdateManifestAsync(
        string instanceId,
        string currentVersion,
        string channel,
        CancellationToken cancellationToken = default);
}
