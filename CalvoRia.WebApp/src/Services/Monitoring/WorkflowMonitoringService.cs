/*
 * Serves read-only monitoring data for workflow dashboards from three module databases and a set
 * of pluggable summary providers. Generic status summaries come from IWorkflowSummaryProvider
 * instances captured once at construction and looked up by workflow type. A provider that fails is
 * logged and replaced with an empty summary. Fiscal day status and the lists of failed or heavily
 * retried workflows are built by opening a short-lived context from each factory in turn,
 * projecting rows into shared info records and merging them in memory. Query failures are logged
 * and turned into empty or partial results rather than thrown.
 */
using CalvoRia.Modules.Fiscalization.Infrastructure;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.Modules.Statements.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Monitoring;
using CalvoRia.WebApp.Services.Monitoring.Models;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.WebApp.Services.Monitoring
{
    public class WorkflowMonitoringService : IWorkflowMonitoringService
    {
        /// <summary>
        /// Each query method creates its own context from these factories and disposes it when
        /// done, so no context is shared across calls or held between them.
        /// </summary>
        private readonly IDbContextFactory<PaymentsDbContext> _paymentsFactory;
        private readonly IDbContextFactory<StatementsDbContext> _statementsFactory;
        private readonly IDbContextFactory<FiscalizationDbContext> _fiscalizationFactory;
        /// <summary>
        /// Materialized once, so lookups and aggregation see a fixed set of providers in the order
        /// the injected sequence yielded them.
        /// </summary>
        private readonly IReadOnlyList<IWorkflowSummaryProvider> _summaryProviders;
        private readonly ILogger<WorkflowMonitoringService> _logger;

        /// <summary>
        /// The payment states that GetRecentFailedWorkflowsAsync treats as failed. Entity Framework
        /// translates Contains over this array into a set-membership filter in SQL.
        /// </summary>
        private static readonly Modules.Payments.Domain.PaymentWorkflowStatus[] FailedPaymentStatuses =
        [
            Modules.Payments.Domain.PaymentWorkflowStatus.ErpCreationFailed,
            Modules.Payments.Domain.PaymentWorkflowStatus.FiscalizationFailed,
            Modules.Payments.Domain.PaymentWorkflowStatus.GatewayUpdateFailed,
            Modules.Payments.Domain.PaymentWorkflowStatus.RequiresManualReview,
            Modules.Payments.Domain.PaymentWorkflowStatus.Failed_SoltevikUpdate,
            Modules.Payments.Domain.PaymentWorkflowStatus.Failed_Fiscalisation,
            Modules.Payments.Domain.PaymentWorkflowStatus.Failed_FiscalizationConflict,
        ];

        public WorkflowMonitoringService(
            IDbContextFactory<PaymentsDbContext> paymentsFactory,
            IDbContextFactory<StatementsDbContext> statementsFactory,
            IDbContextFactory<FiscalizationDbContext> fiscalizationFactory,
            IEnumerable<IWorkflowSummaryProvider> summaryProviders,
            ILogger<WorkflowMonitoringService> logger)
        {
            _paymentsFactory = paymentsFactory;
            _statementsFactory = statementsFactory;
            _fiscalizationFactory = fiscalizationFactory;
            // ToList enumerates the injected sequence a single time, so providers are not
            // re-resolved on each call.
            _summaryProviders = summaryProviders.ToList();
            _logger = logger;
        }

        // Typed accessors delegate to the resolved provider; if it is absent
        // the typed accessors return empty summaries rather than throwing.
        public Task<WorkflowStatusSummary> GetPaymentWorkflowStatusSummaryAsync(
            CancellationToken cancellationToken = default) =>
            GetSummaryOrEmptyAsync("Payment", cancellationToken);

        public Task<WorkflowStatusSummary> GetStatementWorkflowStatusSummaryAsync(
            CancellationToken cancellationToken = default) =>
            GetSummaryOrEmptyAsync("Statement", cancellationToken);

        public async Task<WorkflowStatusSummary?> GetSummaryAsync(
            string workflowType,
            CancellationToken cancellationToken = default)
        {
            // The match is ordinal and case-sensitive, so "payment" does not find a provider whose
            // type is "Payment". If two providers share a type, the first one in the list wins.
            var provider = _summaryProviders.FirstOrDefault(p =>
                string.Equals(p.WorkflowType, workflowType, StringComparison.Ordinal));

            // A null result means no provider is registered for the type. A provider that exists
            // but fails still yields a non-null empty summary through GetFromAsync.
            return provider is null ? null : await GetFromAsync(provider, cancellationToken);
        }

        // Aggregates the summaries contributed by every registered provider
        // into a single dashboard-friendly collection. A provider that throws
        // yields an empty summary so one faulting module cannot blank the whole panel.
        public async Task<IReadOnlyList<ContributedWorkflowSummary>> GetAllSummariesAsync(
            CancellationToken cancellationToken = default)
        {
            // Pre-sized to the provider count because each provider contributes exactly one entry.
            var result = new List<ContributedWorkflowSummary>(_summaryProviders.Count);

            foreach (var provider in _summaryProviders)
            {
                // Providers are awaited one after another, not concurrently. GetFromAsync absorbs
                // provider exceptions, so the loop always reaches every provider.
                var summary = await GetFromAsync(provider, cancellationToken);

                result.Add(new ContributedWorkflowSummary(
                    provider.WorkflowType,
                    provider.DisplayName,
                    summary));
            }

            return result;
        }

        /// <summary>
        /// Covers only the case where no provider is registered. The fallback summary carries the
        /// type name and default values for everything else.
        /// </summary>
        private async Task<WorkflowStatusSummary> GetSummaryOrEmptyAsync(
            string workflowType,
            CancellationToken cancellationToken) =>
            await GetSummaryAsync(workflowType, cancellationToken) ?? new WorkflowStatusSummary { WorkflowType = workflowType };

        private async Task<WorkflowStatusSummary> GetFromAsync(
            IWorkflowSummaryProvider provider,
            CancellationToken cancellationToken)
        {
            try
            {
                // Any exception is caught, including cancellation raised by the provider. It is
                // logged and an empty summary is returned instead of being propagated.
                return await provider.GetAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving {WorkflowType} workflow status summary", provider.WorkflowType);
                return new WorkflowStatusSummary { WorkflowType = provider.WorkflowType };
            }
        }

        public async Task<FiscalDayStatusSummary> GetFiscalDayStatusSummaryAsync(
            CancellationToken cancellationToken = default)
        {
            try
            {
                // The context lives until the end of the try block, so all three queries below run
                // on it sequentially.
                using var context = await _fiscalizationFactory.CreateDbContextAsync(cancellationToken);
                // DateTime.Today is the server's local date, so "today" follows the host clock and
                // time zone.
                var today = DateOnly.FromDateTime(DateTime.Today);
                // Used as an inclusive lower bound with today as an exclusive upper bound. For
                // example, if today is day 10 of a month, the history covers days 3 through 9,
                // which is seven days.
                var sevenDaysAgo = today.AddDays(-7);

                // Get today's fiscal day
                var currentDay = await context.FiscalDayWorkflows
                    .Where(fd => fd.FiscalDate == today)
                    .Select(fd => new FiscalDayInfo
                    {
                        FiscalDate = fd.FiscalDate,
                        Status = fd.Status.ToString(),
                        FdmsDayNumber = DayNumber(fd.FdmsDayId),
                        TransactionCount = fd.TransactionCount,
                        TotalAmount = fd.TotalAmount,
                        TotalVat = fd.TotalVat,
                        RetryCount = fd.RetryCount,
                        LastErrorMessage = fd.LastErrorMessage,
                        OpenedAtTimestamp = fd.OpenedAtTimestamp,
                        ClosedAtTimestamp = fd.ClosedAtTimestamp
                    })
                    .FirstOrDefaultAsync(cancellationToken);

                // While the day is not closed, take the live totals from the
                // fiscalized transaction history.
                if (currentDay is not null && currentDay.Status != "Closed")
                {
                    // Grouping by a constant puts every matching row in one group, so count and
                    // both sums come back from a single aggregate query.
                    var liveTotals = await context.FiscalizedTransactionHistories
                        .Where(h => h.FiscalDate == today)
                        .GroupBy(h => 1)
                        .Select(g => new
                        {
                            Count = g.Count(),
                            Amount = g.Sum(x => x.Amount),
                            Vat = g.Sum(x => x.VatAmount)
                        })
                        .FirstOrDefaultAsync(cancellationToken);

                    // When no history rows exist for today there is no group and the result is
                    // null. In that case the totals stored on the fiscal day row are kept.
                    if (liveTotals is not null)
                    {
                        currentDay.TransactionCount = liveTotals.Count;
                        currentDay.TotalAmount = liveTotals.Amount;
                        currentDay.TotalVat = liveTotals.Vat;
                    }
                }

                // Get recent history (last 7 days, excluding today)
                var recentHistory = await context.FiscalDayWorkflows
                    .Where(fd => fd.FiscalDate >= sevenDaysAgo && fd.FiscalDate < today)
                    .OrderByDescending(fd => fd.FiscalDate)
                    .Select(fd => new FiscalDayInfo
                    {
                        FiscalDate = fd.FiscalDate,
                        Status = fd.Status.ToString(),
                        TransactionCount = fd.TransactionCount,
                        TotalAmount = fd.TotalAmount,
                        TotalVat = fd.TotalVat,
                        RetryCount = fd.RetryCount,
                        LastErrorMessage = fd.LastErrorMessage,
                        OpenedAtTimestamp = fd.OpenedAtTimestamp,
                        ClosedAtTimestamp = fd.ClosedAtTimestamp
                    })
                    .ToListAsync(cancellationToken);

                // CurrentDay is null when no row exists for today. RecentHistory never includes
                // today and is ordered newest date first.
                return new FiscalDayStatusSummary
                {
                    CurrentDay = currentDay,
                    RecentHistory = recentHistory
                };
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving fiscal day status summary");
                // On any failure the caller gets a summary with default members rather than an
                // exception.
                return new FiscalDayStatusSummary();
            }
        }

        /// <summary>CalvoRia.Modules.Fiscalization records the opened day's date as its FDMS day id, which is no number; that leaves the number empty.</summary>
        private static int? DayNumber(string? fdmsDayId) => int.TryParse(fdmsDayId, out var number) ? number : null;

        /// <summary>
        /// The threshold is inclusive. With the default of 5, a workflow whose RetryCount is
        /// exactly 5 is listed.
        /// </summary>
        public async Task<List<FailedWorkflowInfo>> GetWorkflowsWithHighRetryCountAsync(
            int threshold = 5,
            CancellationToken cancellationToken = default)
        {
            // Filled source by source. If a later source throws, the rows already added from
            // earlier sources are still returned.
            var result = new List<FailedWorkflowInfo>();

            try
            {
                // Check payment workflows
                using (var paymentsContext = await _paymentsFactory.CreateDbContextAsync(cancellationToken))
                {
                    // This list is not capped, so every payment workflow at or above the threshold
                    // is loaded.
                    var paymentFailures = await paymentsContext.PaymentWorkflows
                        .Where(w => w.RetryCount >= threshold)
                        .OrderByDescending(w => w.RetryCount)
                        .Select(w => new FailedWorkflowInfo
                        {
                            Id = w.Id,
                            WorkflowType = "Payment",
                            Status = w.Status.ToString(),
                            RetryCount = w.RetryCount,
                            LastErrorMessage = w.LastErrorMessage,
                            LastAttemptedAtTimestamp = w.LastAttemptedAtTimestamp,
                            Identifier = w.SoltevikPaymentId
                        })
                        .ToListAsync(cancellationToken);
                    result.AddRange(paymentFailures);
                }

                // Check statement workflows
                using (var statementsContext = await _statementsFactory.CreateDbContextAsync(cancellationToken))
                {
                    // The statement identifier is the year and zero-padded month, so month 3
                    // becomes "03".
                    var statementFailures = await statementsContext.StatementWorkflows
                        .Where(w => w.RetryCount >= threshold)
                        .OrderByDescending(w => w.RetryCount)
                        .Select(w => new FailedWorkflowInfo
                        {
                            Id = w.Id,
                            WorkflowType = "Statement",
                            Status = w.Status.ToString(),
                            RetryCount = w.RetryCount,
                            LastErrorMessage = w.LastErrorMessage,
                            LastAttemptedAtTimestamp = w.LastAttemptedAtTimestamp,
                            Identifier = $"{w.PeriodYear}-{w.PeriodMonth:D2}"
                        })
                        .ToListAsync(cancellationToken);
                    result.AddRange(statementFailures);
                }

                // Check fiscal day workflows
                using (var fiscalizationContext = await _fiscalizationFactory.CreateDbContextAsync(cancellationToken))
                {
                    // Fiscal day rows report CreatedTimestamp in the attempt-time field, so for
                    // these rows the time shown is the creation time.
                    var fiscalDayFailures = await fiscalizationContext.FiscalDayWorkflows
                        .Where(w => w.RetryCount >= threshold)
                        .OrderByDescending(w => w.RetryCount)
                        .Select(w => new FailedWorkflowInfo
                        {
                            Id = w.Id,
                            WorkflowType = "FiscalDay",
                            Status = w.Status.ToString(),
                            RetryCount = w.RetryCount,
                            LastErrorMessage = w.LastErrorMessage,
                            LastAttemptedAtTimestamp = w.CreatedTimestamp,
                            Identifier = w.FiscalDate.ToString("yyyy-MM-dd")
                        })
                        .ToListAsync(cancellationToken);
                    result.AddRange(fiscalDayFailures);
                }
            }
            catch (Exception ex)
            {
                // After the catch, the merged list is re-sorted by retry count. LINQ's
                // OrderByDescending is stable, so equal counts keep the payment, statement, fiscal
                // day source order.
                _logger.LogError(ex, "Error retrieving workflows with high retry count");
            }

            // Return sorted by retry count descending
            return result.OrderByDescending(w => w.RetryCount).ToList();
        }

        /// <summary>
        /// Each of the three sources contributes at most count rows, newest first, before the merge
        /// trims to count overall. With the default of 10, up to 30 rows are fetched and 10
        /// returned.
        /// </summary>
        public async Task<List<FailedWorkflowInfo>> GetRecentFailedWorkflowsAsync(
            int count = 10,
            CancellationToken cancellationToken = default)
        {
            // If a source throws, the failures gathered from earlier sources are still sorted and
            // returned.
            var result = new List<FailedWorkflowInfo>();

            try
            {
                // Get recent failed payment workflows
                using (var paymentsContext = await _paymentsFactory.CreateDbContextAsync(cancellationToken))
                {
                    // Each source matches the failed states of its own enum; payments also count RequiresManualReview (halted and reported).
                    var paymentFailures = await paymentsContext.PaymentWorkflows
                        .Where(w => FailedPaymentStatuses.Contains(w.Status))
                        .OrderByDescending(w => w.LastAttemptedAtTimestamp)
                        .Take(count)
                        .Select(w => new FailedWorkflowInfo
                        {
                            Id = w.Id,
                            WorkflowType = "Payment",
                            Status = w.Status.ToString(),
                            RetryCount = w.RetryCount,
                            LastErrorMessage = w.LastErrorMessage,
                            LastAttemptedAtTimestamp = w.LastAttemptedAtTimestamp,
                            Identifier = w.SoltevikPaymentId
                        })
                        .ToListAsync(cancellationToken);
                    result.AddRange(paymentFailures);
                }

                // Get recent failed statement workflows
                using (var statementsContext = await _statementsFactory.CreateDbContextAsync(cancellationToken))
                {
                    // A statement is failed only in the generation or distribution failure states.
                    var statementFailures = await statementsContext.StatementWorkflows
                        .Where(w => w.Status == Modules.Statements.Domain.StatementWorkflowStatus.Failed_Generation || 
                                    w.Status == Modules.Statements.Domain.StatementWorkflowStatus.Failed_Distribution)
                        .OrderByDescending(w => w.LastAttemptedAtTimestamp)
                        .Take(count)
                        .Select(w => new FailedWorkflowInfo
                        {
                            Id = w.Id,
                            WorkflowType = "Statement",
                            Status = w.Status.ToString(),
                            RetryCount = w.RetryCount,
                            LastErrorMessage = w.LastErrorMessage,
                            LastAttemptedAtTimestamp = w.LastAttemptedAtTimestamp,
                            Identifier = $"{w.PeriodYear}-{w.PeriodMonth:D2}"
                        })
                        .ToListAsync(cancellationToken);
                    result.AddRange(statementFailures);
                }

                // Get recent failed fiscal day workflows
                using (var fiscalizationContext = await _fiscalizationFactory.CreateDbContextAsync(cancellationToken))
                {
                    // Fiscal days are ranked by creation time because that is the value they
                    // report as their attempt time.
                    var fiscalDayFailures = await fiscalizationContext.FiscalDayWorkflows
                        .Where(w => w.Status == Modules.Fiscalization.Domain.FiscalDayWorkflowStatus.FailedOpen || 
                                    w.Status == Modules.Fiscalization.Domain.FiscalDayWorkflowStatus.FailedClose)
                        .OrderByDescending(w => w.CreatedTimestamp)
                        .Take(count)
                        .Select(w => new FailedWorkflowInfo
                        {
                            Id = w.Id,
                            WorkflowType = "FiscalDay",
                            Status = w.Status.ToString(),
                            RetryCount = w.RetryCount,
                            LastErrorMessage = w.LastErrorMessage,
                            LastAttemptedAtTimestamp = w.CreatedTimestamp,
                            Identifier = w.FiscalDate.ToString("yyyy-MM-dd")
                        })
                        .ToListAsync(cancellationToken);
                    result.AddRange(fiscalDayFailures);
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown. A failure in one source leaves out that
                // source and any later ones, with no signal to the caller beyond the log.
                _logger.LogError(ex, "Error retrieving recent failed workflows");
            }

            // Return most recent failures
            return result
                .OrderByDescending(w => w.LastAttemptedAt)
                .Take(count)
                .ToList();
        }
    }
}
