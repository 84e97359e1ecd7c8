/*
 * Implements ISoltevikService in memory. Every read call returns an empty result, and every submit
 * or report call records its argument in a process-wide queue and answers success. Account
 * submissions also track, per account number, the sync generation they were last seen in.
 * Finalizing a generation then removes the accounts not submitted in it. All state lives in static
 * concurrent collections, so it is shared by every instance and scope in the process, and nothing
 * in this class clears it.
 */
using System.Collections.Concurrent;
using ErrorOr;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;

namespace CalvoRia.WebApp.Testing
{
    /// <summary>
    /// Soltevik double for the fake-provider seam: it offers no new payments, reversals or
    /// settlements, and accepts and keeps (in memory, for this process) everything sent to it.
    /// </summary>
    public sealed class FakeSoltevikService : ISoltevikService
    {
        // Static so what one request sent is visible to the next scope, as the platform would be.
        private static readonly ConcurrentQueue<object> Sent = new();
        /// <summary>
        /// Maps each account number to the last syncGeneration it was submitted under. The comparer
        /// ignores case, so "abc1" and "ABC1" are one account.
        /// </summary>
        private static readonly ConcurrentDictionary<string, long> Accounts = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Everything submitted so far, oldest first.</summary>
        public static IReadOnlyList<object> Submissions => Sent.ToArray();

        /// <summary>
        /// Always empty, whatever afterId is, so a caller polling for new payments never receives
        /// any.
        /// </summary>
        public Task<ErrorOr<IEnumerable<SoltevikPaymentDto>>> GetNewPaymentsAsync(Guid? afterId = null, CancellationToken cancellationToken = default)
            => Task.FromResult<ErrorOr<IEnumerable<SoltevikPaymentDto>>>(Array.Empty<SoltevikPaymentDto>());

        /// <summary>
        /// Always empty, like the payment poll above.
        /// </summary>
        public Task<ErrorOr<IEnumerable<SoltevikReversalDto>>> GetPaymentReversalsAsync(Guid? afterId = null, CancellationToken cancellationToken = default)
            => Task.FromResult<ErrorOr<IEnumerable<SoltevikReversalDto>>>(Array.Empty<SoltevikReversalDto>());

        /// <summary>
        /// Always empty, so no settlements are ever offered.
        /// </summary>
        public Task<ErrorOr<IReadOnlyList<SoltevikProcessorSettlementDto>>> GetProcessorSettlementsAsync(Guid? afterId = null, CancellationToken cancellationToken = default)
            => Task.FromResult<ErrorOr<IReadOnlyList<SoltevikProcessorSettlementDto>>>(Array.Empty<SoltevikProcessorSettlementDto>());

        /// <summary>
        /// The idempotency key is ignored, so a repeated call with the same key is queued a second
        /// time.
        /// </summary>
        public Task<ErrorOr<Success>> UpdatePaymentFiscalizationAsync(FiscalizationUpdateDto fiscalizationDetails, Guid idempotencyKey, CancellationToken cancellationToken = default)
            => Accept(fiscalizationDetails);

        public Task<ErrorOr<Success>> ReportErpPostingAsync(SoltevikErpPostingDto posting, CancellationToken cancellationToken = default) => Accept(posting);

        public Task<ErrorOr<Success>> ReportErpFailureAsync(SoltevikErpFailureDto failure, CancellationToken cancellationToken = default) => Accept(failure);

        public Task<ErrorOr<Success>> SubmitBillAsync(SoltevikBillSubmissionDto billData, CancellationToken cancellationToken = default) => Accept(billData);

        /// <summary>
        /// Every bill is queued and reported as accepted under its own account number.
        /// </summary>
        public Task<ErrorOr<SoltevikBulkBillResult>> SubmitBillsAsync(IReadOnlyList<SoltevikBillSubmissionDto> bills, CancellationToken cancellationToken = default)
        {
            foreach (var bill in bills)
                Sent.Enqueue(bill);
            // The item list keeps the order of the bills, and duplicate account numbers each get
            // their own item.
            var items = bills.Select(b => new SoltevikBulkBillItem(b.AccountNumber, true, "Accepted")).ToList();
            // The first two counts both equal the number of bills and the third is 0; three bills
            // give (3, 3, 0, items).
            return Task.FromResult<ErrorOr<SoltevikBulkBillResult>>(new SoltevikBulkBillResult(items.Count, items.Count, 0, items));
        }

        /// <summary>
        /// Each account is queued, and is then counted as inserted or updated depending on whether
        /// its number was already known.
        /// </summary>
        public Task<ErrorOr<SoltevikAccountSyncResult>> SubmitAccountsAsync(IReadOnlyList<SoltevikAccountSubmissionDto> accounts, long syncGeneration, CancellationToken cancellationToken = default)
        {
            int inserted = 0, updated = 0;
            foreach (var account in accounts)
            {
                Sent.Enqueue(account);
                // TryAdd decides the case: a new number counts as inserted, while a known one has
                // its generation overwritten and counts as updated. For example, with A already
                // stored, submitting A, B and a in generation 5 counts B as inserted and both A
                // and a as updated, which gives (1, 2, 0, []).
                if (Accounts.TryAdd(account.AccountNumber, syncGeneration)) inserted++;
                else { Accounts[account.AccountNumber] = syncGeneration; updated++; }
            }
            // No account is ever reported as failed.
            return Task.FromResult<ErrorOr<SoltevikAccountSyncResult>>(new SoltevikAccountSyncResult(inserted, updated, 0, []));
        }

        /// <summary>
        /// Removes every account whose stored generation differs from syncGeneration. With A at 5
        /// and B at 4, finalizing 5 leaves only A. Finalizing a generation that no submission used
        /// empties Accounts.
        /// </summary>
        public Task<ErrorOr<Success>> FinalizeAccountSyncAsync(long syncGeneration, CancellationToken cancellationToken = default)
        {
            // Accounts not seen in this generation are gone from the ERP.
            foreach (var stale in Accounts.Where(a => a.Value != syncGeneration).Select(a => a.Key).ToList())
                Accounts.TryRemove(stale, out _);
            return Task.FromResult<ErrorOr<Success>>(Result.Success);
        }

        /// <summary>
        /// Each rate is queued.
        /// </summary>
        public Task<ErrorOr<int>> SubmitCurrencyRatesAsync(IReadOnlyList<SoltevikRateSubmissionDto> rates, CancellationToken cancellationToken = default)
        {
            foreach (var rate in rates)
                Sent.Enqueue(rate);
            // The count returned is simply the number of rates received.
            return Task.FromResult<ErrorOr<int>>(rates.Count);
        }

        public Task<ErrorOr<Success>> SubmitTaxInvoiceAsync(SoltevikTaxInvoiceDto taxInvoice, CancellationToken cancellationToken = default) => Accept(taxInvoice);

        public Task<ErrorOr<Success>> CloseDayAsync(SoltevikReconciliationDto reconciliationData, CancellationToken cancellationToken = default) => Accept(reconciliationData);

        public Task<ErrorOr<Success>> ReportSyncStatusAsync(SoltevikSyncStatusReport report, CancellationToken cancellationToken = default) => Accept(report);

        /// <summary>
        /// An empty capability map; instanceId is ignored.
        /// </summary>
        public Task<ErrorOr<IReadOnlyDictionary<string, bool>>> GetSyncCapabilitiesAsync(string instanceId, CancellationToken cancellationToken = default)
            => Task.FromResult<ErrorOr<IReadOnlyDictionary<string, bool>>>(new Dictionary<string, bool>());

        /// <summary>
        /// The manifest only echoes the requested channel and leaves its other fields at their
        /// defaults; instanceId and currentVersion are ignored.
        /// </summary>
        public Task<ErrorOr<SyncUpdateManifest>> GetSyncUpdateManifestAsync(string instanceId, string currentVersion, string channel, CancellationToken cancellationToken = default)
            => Task.FromResult<ErrorOr<SyncUpdateManifest>>(new SyncUpdateManifest { Channel = channel });

        /// <summary>
        /// Shared by all single-payload calls: it queues the payload and always answers success.
        /// </summary>
        private static Task<ErrorOr<Success>> Accept(object sent)
        {
            Sent.Enqueue(sent);
            return Task.FromResult<ErrorOr<Success>>(Result.Success);
        }
    }
}
