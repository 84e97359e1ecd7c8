using System.Linq.Expressions;
using CalvoRia.Modules.Statements.Domain;
using CalvoRia.Modules.Statements.Services;
using CalvoRia.Modules.Statements.Services.Channels;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;
using CalvoRia.SharedKernel.Contracts.Operations;
using CalvoRia.SharedKernel.Contracts.Services;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using CalvoRia.Modules.Statements.Application;
using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.SharedKernel.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Statements.Features.Statements;

/// <summary>
/// Handler for distributing generated statements through various channels
/// </summary>
public class StatementDistributionHandler
{
    private readonly IStatementDbContext _dbContext;
    private readonly IEnumerable<IDistributionChannel> _distributionChannels;
    private readonly IChannelConfigurationService _configurationService;
    private readonly IWorkflowErrorLogger _errorLogger;
    private readonly IConfiguration _configuration;
    private readonly IDistributionPreflightService _preflightService;
    private readonly ISoltevikService _soltevikService;
    private readonly ITenantConfigRepository _tenantConfigRepository;
    private readonly ISoltevikBulkSubmissionContext _bulkContext;
    private readonly ISoltevikBillPolicyProvider _billPolicyProvider;
    private readonly ISoltevikCapabilities _capabilities;
    private readonly ILogger<StatementDistributionHandler> _logger;

    /// <summary>
    /// Number of processed workflows after which pending changes are saved while a batch executes.
    /// </summary>
    private const int BatchSaveSize = 50;

    /// <summary>
    /// When set, only statements with at least one enabled channel in this set are considered and only channels in the set are attempted.
    /// </summary>
    private HashSet<DistributionChannel>? _onlyChannels;

    private const string NotSelectedReason = "Channel not selected for this run";

    public StatementDistributionHandler(
        IStatementDbContext dbContext,
        IEnumerable<IDistributionChannel> distributionChannels,
        IChannelConfigurationService configurationService,
        IWorkflowErrorLogger errorLogger,
        IConfiguration configuration,
        IDistributionPreflightService preflightService,
        ISoltevikService soltevikService,
        ITenantConfigRepository tenantConfigRepository,
        ISoltevikBulkSubmissionContext bulkContext,
        ISoltevikBillPolicyProvider billPolicyProvider,
        ISoltevikCapabilities capabilities,
        ILogger<StatementDistributionHandler> logger)
    {
        _dbContext = dbContext;
        _distributionChannels = distributionChannels;
        _configurationService = configurationService;
        _errorLogger = errorLogger;
        _configuration = configuration;
        _preflightService = preflightService;
        _soltevikService = soltevikService;
        _tenantConfigRepository = tenantConfigRepository;
        _bulkContext = bulkContext;
        _billPolicyProvider = billPolicyProvider;
        _capabilities = capabilities;
        _logger = logger;
    }

    public async Task<ErrorOr<Success>> ExecuteAsync(
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Starting statement distribution process");

        // Read once here so the query and this run use the same limit even if configuration
        // changes mid-run.
        var maxAttempts = MaxAttempts;
        var lookbackMonths = _configuration.GetValue<int>("StatementDistribution:LookbackMonths", 3);
        // Months are counted back from the current UTC month. For example, in month 2 with a
        // lookback of 3 the cutoff is month 11 of the previous year, so periods from then onward
        // qualify.
        var cutoffPeriod = DateTime.UtcNow.AddMonths(-lookbackMonths);
        var cutoffYear = cutoffPeriod.Year;
        var cutoffMonth = cutoffPeriod.Month;

        var ready = _dbContext.StatementWorkflows
            .Where(w =>
                w.Status == StatementWorkflowStatus.Generated_ReadyForDistribution ||
                w.Status == StatementWorkflowStatus.PartiallyCompleted ||
                (w.Status == StatementWorkflowStatus.Failed_Distribution && w.RetryCount < maxAttempts))
            .Where(w => !string.IsNullOrEmpty(w.GeneratedStatementJson))
            .Where(w => w.PeriodYear > cutoffYear ||
                        (w.PeriodYear == cutoffYear && w.PeriodMonth >= cutoffMonth));

        // Single-channel runs only: narrow at the DB so the run doesn't load every workflow
        // already delivered through that channel just to skip it.
        if (_onlyChannels is { Count: 1 })
        {
            var only = _onlyChannels.Single();
            // Runs as a correlated subquery on the same context. It drops workflows that already
            // have a Success row for the single selected channel. With two or more channels
            // selected this filter is not applied, and HasWorkForThisRunAsync decides per
            // statement instead.
            ready = ready.Where(w => !_dbContext.StatementDistributions.Any(d =>
                d.StatementWorkflowId == w.Id && (int)d.Channel == (int)only
                && d.Status == DistributionStatus.Completed));
        }

        var workflows = await ready.ToListAsync(cancellationToken);
        if (workflows.Count == 0)
        {
            _logger.LogInformation("No statements found awaiting distribution");
            return Result.Success;
        }

        _logger.LogInformation("Found {WorkflowCount} statements awaiting distribution", workflows.Count);
        return await ProcessWorkflowsAsync(workflows, progress, cancellationToken);
    }

    /// <summary>
    /// The cast picks the progress overload; a bare null would be ambiguous between the
    /// ExecuteAsync overloads.
    /// </summary>
    public Task<ErrorOr<Success>> ExecuteAsync(CancellationToken cancellationToken = default) =>
        ExecuteAsync((IProgress<OperationProgress>?)null, cancellationToken);

    /// <summary>
    /// Total hosted-job distribution attempts allowed before a Failed_Distribution workflow is
    /// escalated to ManualReview and left for a human. Configurable via
    /// <see cref="MaxAttemptsKey"/>.
    /// </summary>
    public const string MaxAttemptsKey = "StatementDistribution:MaxAttempts";
    public const int DefaultMaxAttempts = 3;

    /// <summary>
    /// Hosted-job entry point: distributes a single channel across ready statements.
    /// </summary>
    public async Task<ErrorOr<Success>> ExecuteScheduledAsync(
        DistributionChannel channel,
        IProgress<OperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The field scopes this run to one channel. The finally block clears it, so a later call
        // on the same instance starts unfiltered even if this run throws.
        _onlyChannels = new HashSet<DistributionChannel> { channel };
        try
        {
            return await ExecuteAsync(progress, cancellationToken);
        }
        finally
        {
            _onlyChannels = null;
        }
    }

    /// <summary>
    /// Distribute ready statements for a specific period, across all enabled channels.
    /// </summary>
    public Task<ErrorOr<Success>> ExecuteAsync(
        int year,
        int month,
        string? accountNumber,
        IProgress<OperationProgress>? progress = null,
        CancellationToken cancellationToken = default) =>
        ExecuteAsync(year, month, accountNumber, onlyChannels: null, progress, cancellationToken);

    public async Task<ErrorOr<Success>> ExecuteAsync(
        int year,
        int month,
        string? accountNumber,
        IReadOnlyCollection<DistributionChannel>? onlyChannels,
        IProgress<OperationProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // An empty collection is treated like null, so the run covers all enabled channels rather
        // than none.
        _onlyChannels = onlyChannels is { Count: > 0 }
            ? onlyChannels.ToHashSet()
            : null;
        try
        {
            return await ExecutePeriodAsync(year, month, accountNumber, progress, cancellationToken);
        }
        finally
        {
            _onlyChannels = null;
        }
    }

    private async Task<ErrorOr<Success>> ExecutePeriodAsync(
        int year,
        int month,
        string? accountNumber,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        var preflight = await _preflightService.ValidateAsync(cancellationToken);
        if (preflight.IsError)
        {
            // All pre-flight error descriptions are joined into one validation error, and no
            // workflow is loaded or touched.
            var reason = string.Join("; ", preflight.Errors.Select(e => e.Description));
            _logger.LogWarning("Distribution pre-flight failed: {Errors}", reason);
            return Error.Validation("Distribution.PreflightFailed", reason);
        }

        var maxAttempts = MaxAttempts;
        var ready = _dbContext.StatementWorkflows
            .Where(w =>
                w.Status == StatementWorkflowStatus.Generated_ReadyForDistribution ||
                w.Status == StatementWorkflowStatus.PartiallyCompleted ||
                (w.Status == StatementWorkflowStatus.Failed_Distribution && w.RetryCount < maxAttempts))
            .Where(w => !string.IsNullOrEmpty(w.GeneratedStatementJson))
            .Where(w => w.PeriodYear == year && w.PeriodMonth == month);

        if (!string.IsNullOrWhiteSpace(accountNumber))
        {
            // A blank or whitespace account number means all accounts for the period.
            ready = ready.Where(w => w.AccountNumber == accountNumber);
        }

        var workflows = await ready.ToListAsync(cancellationToken);
        if (workflows.Count == 0)
        {
            _logger.LogInformation(
                "No statements ready for distribution for {Year}-{Month:D2}{Account}",
                year, month, accountNumber is not null ? $" account {accountNumber}" : string.Empty);
            return Result.Success;
        }

        return await ProcessWorkflowsAsync(workflows, progress, cancellationToken);
    }

    /// <summary>
    /// Back-compat wrapper: distribute across all channels (no progress reporting).
    /// Hosted jobs use <see cref="ExecuteScheduledAsync(DistributionChannel, IProgress{OperationProgress}?, CancellationToken)"/>;
    /// callers that want progress or narrow scoping use the IProgress/onlyChannels overloads.
    /// </summary>
    public Task<ErrorOr<Success>> ExecuteAsync(
        int year,
        int month,
        string? accountNumber,
        CancellationToken cancellationToken) =>
        ExecuteAsync(year, month, accountNumber, progress: null, cancellationToken);

    /// <summary>
    /// Total hosted-job distribution attempts allowed before a Failed_Distribution workflow is
    /// escalated to ManualReview and left for a human. Read from <see cref="MaxAttemptsKey"/>
    /// on every call, never less than one.
    /// </summary>
    private int MaxAttempts =>
        Math.Max(1, _configuration.GetValue(MaxAttemptsKey, DefaultMaxAttempts));

    /// <summary>
    /// Move a Failed_Distribution workflow to ManualReview once it has exhausted its attempts.
    /// </summary>
    private void EscalateIfAttemptsExhausted(StatementWorkflow workflow, string reason)
    {
        // Only a Failed_Distribution workflow whose RetryCount has reached the limit is escalated.
        // With the default of 3, RetryCount 3 escalates and RetryCount 2 stays eligible for the
        // ready query.
        if (workflow.Status != StatementWorkflowStatus.Failed_Distribution ||
            workflow.RetryCount < MaxAttempts)
        {
            return;
        }

        var escalation = workflow.MarkForManualReview(
            $"Distribution failed {workflow.RetryCount} times: {reason}");
        if (escalation.IsError)
        {
            _logger.LogWarning(
                "Could not move statement {WorkflowId} to manual review: {Error}",
                workflow.Id,
                string.Join(", ", escalation.Errors.Select(e => e.Description)));
        }
    }

    private async Task<ErrorOr<Success>> ProcessWorkflowsAsync(
        List<StatementWorkflow> workflows,
        IProgress<OperationProgress>? progress,
        CancellationToken cancellationToken)
    {
        var processedInBatch = 0;
        var succeeded = 0;
        var failed = 0;
        var skipped = 0;
        var deferred = 0;
        var notForThisRun = 0;

        // True if the batch stopped at cancellation rather than finishing.
        var cancelled = false;

        // Set if the whole batch threw before distribution could complete; the batch summary is
        // still logged (in finally) and surfaces to the caller as an error, not a success.
        Exception? fatal = null;

        // True if the batch ended early because an upstream became unreachable; the remaining
        // statements are left untouched for a later run.
        var abandonedUnreachable = false;

        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var backoffOnDefer = TimeSpan.FromSeconds(2);
        var backoffCap = TimeSpan.FromSeconds(10);

        // Initial progress signal (0%) so UI sees the operation as soon as it starts.
        ReportProgress(0, $"Starting distribution of {workflows.Count} statements...");

        // Bulk pre-submit (default-off via UseBulkSubmit): push this run's bills to Soltevik's
        // bulk endpoint first, caching each bill reference, so the per-bill loop below takes
        // the cached-reference path instead of its own createbill call. A bulk-level failure
        // caches nothing and the per-bill path runs normally.
        if (_configuration.GetValue<bool>(
                "Statements:Distribution:Soltevik:UseBulkSubmit", false) &&
            !cancellationToken.IsCancellationRequested)
        {
            // Any exception from the bulk pass is logged and swallowed. Bills with no cached
            // result then go through their own per-bill submission in the loop below.
            try
            {
                await BulkSubmitSoltevikBillsAsync(workflows, cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Bulk Soltevik pre-submit pass failed; continuing with per-bill submission.");
            }
        }

        try
        {
            foreach (var workflow in workflows)
            {
                // Cancellation only stops the batch *between* statements, so the current one
                // always finishes.
                if (cancellationToken.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }

                try
                {
                    var attemptOutcome = await DistributeStatementAsync(workflow, cancellationToken);

                    switch (attemptOutcome)
                    {
                        case WorkflowAttemptOutcome.Succeeded: succeeded++; break;
                        case WorkflowAttemptOutcome.Skipped: skipped++; break;
                        case WorkflowAttemptOutcome.Failed: failed++; break;
                        case WorkflowAttemptOutcome.Deferred:
                        case WorkflowAttemptOutcome.DeferredNoCoolOff:
                        case WorkflowAttemptOutcome.DeferredUnreachable:
                            deferred++;
                            break;
                        case WorkflowAttemptOutcome.NothingForThisRun:
                            notForThisRun++;
                            break;
                    }

                    // An upstream is unreachable: the remaining statements in this batch would
                    // only be deferred the same way. Save what we have and stop the batch.
                    if (attemptOutcome == WorkflowAttemptOutcome.DeferredUnreachable)
                    {
                        abandonedUnreachable = true;
                        await _dbContext.SaveChangesAsync(cancellationToken);
                        break;
                    }

                    // The counter only advances on paths that finish without an exception, so with
                    // failures in the mix the periodic save can fall later than every 50
                    // statements. The final save after the loop still persists everything.
                    if (++processedInBatch % BatchSaveSize == 0)
                    {
                        await _dbContext.SaveChangesAsync(cancellationToken);
                        _logger.LogDebug("Batch saved after {Count} distribution workflows", processedInBatch);
                    }

                    // Coarse progress cadence (every 10 statements).
                    if ((succeeded + failed + skipped + deferred + notForThisRun) % 10 == 0)
                    {
                        ReportProgress(succeeded + failed + skipped + deferred + notForThisRun);
                    }

                    // Pace the next statement after a cool-off deferral. Cancellation stops the batch.
                    if (attemptOutcome == WorkflowAttemptOutcome.Deferred &&
                        !cancellationToken.IsCancellationRequested)
                    {
                        // Backoff never grows here, so every cool-off deferral waits 2 seconds,
                        // which is below the 10-second cap.
                        var attemptDelay = backoffOnDefer < backoffCap ? backoffOnDefer : backoffCap;
                        try
                        {
                            await Task.Delay(attemptDelay, cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                            cancelled = true;
                            break;
                        }
                    }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    cancelled = true;
                    break;
                }
                catch (Exception ex)
                {
                    // An exception from a statement counts as one failed attempt against its retry
                    // budget, the same as all channels failing.
                    failed++;
                    _logger.LogError(ex,
                        "Failed to distribute statement for period {Year}-{Month}",
                        workflow.PeriodYear, workflow.PeriodMonth);

                    workflow.MarkFailed(StatementWorkflowStatus.Failed_Distribution, ex.Message);
                    workflow.IncrementRetry();

                    await _errorLogger.LogErrorAsync(
                        workflow.Id, "Statement", ex.Message, ex.StackTrace, cancellationToken);

                    // If this failure was the last attempt, give up and hand it to a human.
                    EscalateIfAttemptsExhausted(workflow, ex.Message);

                    _dbContext.StatementWorkflowHistories.Add(new StatementWorkflowHistory
                    {
                        StatementWorkflowId = workflow.Id,
                        Timestamp = DateTimeOffset.UtcNow,
                        JobName = nameof(StatementDistributionHandler),
                        IsError = true,
                        Message = $"Exception during statement distribution: {ex.Message}",
                        OldStatus = StatementWorkflowStatus.Generated_ReadyForDistribution,
                        NewStatus = StatementWorkflowStatus.Failed_Distribution
                    });

                    // Use the same coarse cadence as the per-statement progress report above
                    // (every 10 statements) so the job progress bar doesn't appear frozen
                    // during a run of failures.
                    if ((succeeded + failed + skipped + deferred + notForThisRun) % 10 == 0)
                    {
                        ReportProgress(succeeded + failed + skipped + deferred + notForThisRun);
                    }
                }
            }

            // CancellationToken.None on cancel: the final save must still persist the statements
            // the loop completed before cancellation.
            await _dbContext.SaveChangesAsync(
                cancelled ? CancellationToken.None : cancellationToken);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            fatal = ex;
            _logger.LogError(ex, "Statement distribution process failed");
        }
        finally
        {
            // Emit the batch summary regardless of outcome so failed and cancelled runs leave
            // an auditable trace.
            stopwatch.Stop();
            // Statements never reached because of cancellation, an unreachable upstream or a fatal
            // error. When the run completes normally this is 0.
            var untouched = workflows.Count - (succeeded + failed + skipped + deferred + notForThisRun);
            // Precedence is errored, then cancelled, then abandoned, then complete.
            var outcome = fatal is not null ? "errored" : cancelled ? "cancelled" : abandonedUnreachable ? "abandoned (upstream unreachable)" : "complete";
            _logger.LogInformation(
                "Distribution batch {Outcome}: {Total} workflows, {Succeeded} succeeded, {Failed} failed, {Skipped} skipped, {Deferred} deferred, {NotForThisRun} nothing to send through this run's channels, {Untouched} untouched, elapsed {ElapsedMs}ms",
                outcome,
                workflows.Count,
                succeeded,
                failed,
                skipped,
                deferred,
                notForThisRun,
                untouched,
                stopwatch.ElapsedMilliseconds);
        }

        if (fatal is not null)
        {
            return Error.Failure("StatementDistribution.ProcessFailed", fatal.Message);
        }

        if (cancelled)
        {
            var processed = succeeded + failed + skipped + deferred + notForThisRun;
            return Error.Failure(
                "StatementDistribution.Cancelled",
                $"Distribution cancelled after {succeeded} succeeded, {failed} failed, {skipped} skipped, {deferred} deferred, {workflows.Count - processed} untouched.");
        }

        return Result.Success;

        void ReportProgress(int processedSoFar, string? messageOverride = null)
        {
            progress?.Report(new OperationProgress(
                OperationStatus.Running,
                messageOverride ?? $"Distributed {succeeded} of {workflows.Count} ({failed} failed, {skipped} skipped, {deferred} deferred)",
                Percentage: workflows.Count > 0 ? (int)(processedSoFar * 100L / workflows.Count) : null,
                ItemsProcessed: processedSoFar,
                ItemsTotal: workflows.Count));
        }
    }

    private async Task<WorkflowAttemptOutcome> DistributeStatementAsync(
        StatementWorkflow workflow,
        CancellationToken cancellationToken)
    {
        var originalStatus = workflow.Status;

        // Skip statements with no work for this run's channels before marking them as
        // Distributing.
        if (_onlyChannels is not null && !await HasWorkForThisRunAsync(workflow, cancellationToken))
        {
            return WorkflowAttemptOutcome.NothingForThisRun;
        }
        var markDistributing = workflow.MarkDistributing();
        if (markDistributing.IsError)
        {
            _logger.LogWarning(
                "Could not mark statement as distributing: {Error}",
                string.Join(", ", markDistributing.Errors.Select(e => e.Description)));
            // The status transition was refused, so no channel is attempted and no attempt rows
            // are written for this statement.
            return WorkflowAttemptOutcome.Failed;
        }

        _logger.LogDebug(
            "Distributing statement for period {Year}-{Month}",
            workflow.PeriodYear, workflow.PeriodMonth);

        // Build the distribution request
        var request = BuildDistributionRequest(workflow);

        var succeededCount = 0;
        var failedCount = 0;
        var skippedCount = 0;
        var deferredCount = 0;
        string? firstDeferReason = null;

        // First retry-after hint reported by a deferring channel for this request.
        TimeSpan? firstDeferRetryAfter = null;

        // Kinds of deferral seen for this request; together they decide the outcome below.
        var anyDeferredCoolOff = false;
        var anyDeferredTransient = false;

        var channelConfigsResult = await _configurationService.GetEnabledChannelsAsync(
            request.AccountNumber, cancellationToken);

        if (channelConfigsResult.IsError)
        {
            var configErr = string.Join(", ", channelConfigsResult.Errors.Select(e => e.Description));
            _logger.LogError(
                "Failed to resolve enabled distribution channels for account {AccountNumber}: {Error}",
                request.AccountNumber, configErr);
            // Thrown rather than returned so the batch loop's exception handler records the
            // failure, increments the retry count and may escalate.
            throw new InvalidOperationException(configErr);
        }

        // ToDictionary throws if two registered implementations share a ChannelType, and that
        // exception fails every statement this way.
        var implementations = _distributionChannels.ToDictionary(c => c.ChannelType, c => c);

        // Try each enabled channel in priority order
        foreach (var channelConfig in channelConfigsResult.Value.OrderBy(c => c.Priority))
        {
            // A channel this run didn't ask for is not attempted: one already delivered counts
            // as succeeded, any other leaves the statement deferred for a later run.
            if (_onlyChannels is not null && !_onlyChannels.Contains(channelConfig.Channel))
            {
                if (await _dbContext.StatementDistributions.AnyAsync(
                        d => d.StatementWorkflowId == workflow.Id
                             && d.Channel == channelConfig.Channel
                             && d.Status == DistributionStatus.Completed,
                        cancellationToken))
                {
                    succeededCount++;
                    continue;
                }

                deferredCount++;
                firstDeferReason ??= NotSelectedReason;
                continue;
            }

            IDistributionChannel? channel = null;
            try
            {
                if (!implementations.TryGetValue(channelConfig.Channel, out channel))
                {
                    _logger.LogError(
                        "Distribution channel {Channel} is enabled but no implementation is registered",
                        channelConfig.Channel);
                    failedCount++;
                    continue;
                }

                // Check if channel is applicable for this account
                if (!await channel.IsApplicableAsync(request.AccountNumber, cancellationToken))
                {
                    _logger.LogDebug(
                        "Channel {Channel} not applicable for account {AccountNumber}",
                        channel.ChannelType, request.AccountNumber);
                    // A channel that is not applicable adds to no counter. If every channel is
                    // like this, all counts stay at zero and the statement takes the final failure
                    // branch.
                    continue;
                }

                var attempt = await _dbContext.StatementDistributions.FirstOrDefaultAsync(
                    d => d.StatementWorkflowId == workflow.Id
                         && d.Channel == channel.ChannelType,
                    cancellationToken);

                // Successful delivery is terminal in every scope — re-running the same
                // (workflow, channel) would send a second bill, second notification, or second
                // export. A failed attempt is retried.
                if (attempt?.Status == DistributionStatus.Completed)
                {
                    _logger.LogInformation(
                        "Statement already distributed via {Channel}, skipping",
                        channel.ChannelType);
                    succeededCount++;
                    continue;
                }

                // One row exists per workflow and channel. A failed or pending row is reused, so
                // its RetryCount keeps accumulating across runs.
                var isNewAttempt = attempt is null;
                attempt ??= new StatementDistribution
                {
                    StatementWorkflowId = workflow.Id,
                    Channel = channel.ChannelType,
                    Status = DistributionStatus.Pending,
                    RetryCount = 0
                };

                attempt.Status = DistributionStatus.InProgress;
                attempt.AttemptedAt = DateTimeOffset.UtcNow;

                if (isNewAttempt)
                {
                    // Added only when new, because a reused row is already tracked by the context.
                    _dbContext.StatementDistributions.Add(attempt);
                }

                // The attempt is marked InProgress before the call. If the call throws, the row
                // stays InProgress in the context, with the exception counted as a failure below.
                var distributionResult = await channel.DistributeAsync(request, cancellationToken);

                if (distributionResult.IsError)
                {
                    attempt.Status = DistributionStatus.Failed;
                    attempt.ErrorMessage = string.Join(", ",
                        distributionResult.Errors.Select(e => e.Description));
                    // This counts per-channel attempts and is separate from the workflow's own
                    // RetryCount.
                    attempt.RetryCount++;
                    failedCount++;

                    _logger.LogError(
                        "Failed to distribute via {Channel}: {Error}",
                        channel.ChannelType, attempt.ErrorMessage);
                }
                else
                {
                    var result = distributionResult.Value;

                    if (result.Skipped)
                    {
                        attempt.Status = DistributionStatus.Skipped;
                        attempt.CompletedAt = DateTimeOffset.UtcNow;
                        attempt.ErrorMessage = result.SkipReason;
                        skippedCount++;

                        _logger.LogInformation(
                            "Channel {Channel} skipped distribution for account {AccountNumber}: {Reason}",
                            channel.ChannelType, request.AccountNumber, result.SkipReason);
                    }
                    else if (result.Deferred)
                    {
                        // Channel deferred delivery: leave the attempt Pending and don't
                        // increment RetryCount. Not counted as a failure.
                        attempt.Status = DistributionStatus.Pending;
                        attempt.ErrorMessage = result.DeferReason;
                        deferredCount++;
                        firstDeferReason ??= result.DeferReason;
                        // Only the first retry-after hint is kept; later channels do not override
                        // it.
                        if (firstDeferRetryAfter is null && result.RetryAfter is not null)
                        {
                            firstDeferRetryAfter = result.RetryAfter;
                        }
                        // A channel may set neither flag. Then the statement requeues as
                        // DeferredNoCoolOff, and the batch neither pauses nor stops.
                        anyDeferredCoolOff |= result.Deferral == DeferralKind.Policy;
                        anyDeferredTransient |= result.Deferral == DeferralKind.Unreachable;

                        _logger.LogWarning(
                            "Channel {Channel} deferred distribution for account {AccountNumber}: {Reason}",
                            channel.ChannelType, request.AccountNumber, result.DeferReason);
                    }
                    else
                    {
                        attempt.Status = result.IsSuccess
                            ? DistributionStatus.Completed
                            : DistributionStatus.Failed;
                        attempt.CompletedAt = result.IsSuccess
                            ? DateTimeOffset.UtcNow
                            : null;
                        attempt.ReferenceId = result.ReferenceId;
                        attempt.ViewLink = result.ViewLink;
                        attempt.ErrorMessage = result.ErrorMessage;

                        if (result.IsSuccess)
                        {
                            succeededCount++;
                            _logger.LogInformation(
                                "Successfully distributed via {Channel}. Reference: {ReferenceId}",
                                channel.ChannelType, result.ReferenceId);
                        }
                        else
                        {
                            failedCount++;
                            _logger.LogError(
                                "Failed to distribute via {Channel}: {Error}",
                                channel.ChannelType, result.ErrorMessage);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                _logger.LogError(ex,
                    "Exception distributing via {Channel}",
                    channel?.ChannelType.ToString() ?? channelConfig.Channel.ToString());
                failedCount++;
            }
        }

        // The distribution result determines Completed (all succeeded), PartiallyCompleted
        // (some succeeded), Skipped (channels declined), a requeue (only deferrals), or
        // Failed_Distribution (none worked).
        if (succeededCount > 0 && failedCount == 0 && deferredCount == 0)
        {
            var markCompleted = workflow.MarkCompleted();
            if (markCompleted.IsError)
            {
                _logger.LogWarning(
                    "Could not mark statement as completed: {Error}",
                    string.Join(", ", markCompleted.Errors.Select(e => e.Description)));
            }
        }
        else if (succeededCount > 0 && (failedCount > 0 || deferredCount > 0))
        {
            var details = $"{succeededCount} channels succeeded, {failedCount} failed, {deferredCount} deferred";
            var markPartial = workflow.MarkPartiallyCompleted(details);
            if (markPartial.IsError)
            {
                _logger.LogWarning(
                    "Could not mark statement as partially completed: {Error}",
                    string.Join(", ", markPartial.Errors.Select(e => e.Description)));
            }
        }
        else if (failedCount == 0 && skippedCount > 0 && deferredCount == 0)
        {
            var details = $"{skippedCount} channel(s) declined to send (no retry).";
            var markSkipped = workflow.MarkSkipped(details);
            if (markSkipped.IsError)
            {
                _logger.LogWarning(
                    "Could not mark statement as skipped: {Error}",
                    string.Join(", ", markSkipped.Errors.Select(e => e.Description)));
            }
        }
        else if (succeededCount == 0 && failedCount == 0 && deferredCount > 0)
        {
            var markRequeued = workflow.MarkRequeuedForLaterAttempt(
                firstDeferReason ?? "transient channel failure");
            if (markRequeued.IsError)
            {
                _logger.LogWarning(
                    "Could not requeue statement after deferral: {Error}",
                    string.Join(", ", markRequeued.Errors.Select(e => e.Description)));
            }
        }
        else
        {
            // Reached when failures happened with no success, when skips mix with deferrals, or
            // when no channel produced any count at all.
            var reason = "All distribution channels failed";
            // Incremented before MarkFailed so the escalation check below sees the attempt that
            // just failed.
            workflow.IncrementRetry();
            var markFailed = workflow.MarkFailed(
                StatementWorkflowStatus.Failed_Distribution,
                reason);
            if (markFailed.IsError)
            {
                _logger.LogWarning(
                    "Could not mark statement as failed: {Error}",
                    string.Join(", ", markFailed.Errors.Select(e => e.Description)));
            }

            // If this failure brings the attempts to the configured max, escalate to ManualReview.
            EscalateIfAttemptsExhausted(workflow, reason);
        }

        // Record distribution in workflow history
        var distributionHistory = new StatementWorkflowHistory
        {
            StatementWorkflowId = workflow.Id,
            Timestamp = DateTimeOffset.UtcNow,
            JobName = nameof(StatementDistributionHandler),
            IsError = workflow.Status == StatementWorkflowStatus.Failed_Distribution,
            Message = $"Distribution result: {succeededCount} succeeded, {failedCount} failed, {skippedCount} skipped, {deferredCount} deferred",
            OldStatus = originalStatus,
            NewStatus = workflow.Status
        };
        _dbContext.StatementWorkflowHistories.Add(distributionHistory);

        // Map the workflow's resulting status to the batch outcome.
        return workflow.Status switch
        {
            StatementWorkflowStatus.Completed
                or StatementWorkflowStatus.PartiallyCompleted => WorkflowAttemptOutcome.Succeeded,
            StatementWorkflowStatus.Skipped_NotApplicable => WorkflowAttemptOutcome.Skipped,
            StatementWorkflowStatus.Generated_ReadyForDistribution => anyDeferredTransient
                ? WorkflowAttemptOutcome.DeferredUnreachable
                : anyDeferredCoolOff
                    ? WorkflowAttemptOutcome.Deferred
                    : WorkflowAttemptOutcome.DeferredNoCoolOff,
            _ => WorkflowAttemptOutcome.Failed
        };
    }

    /// <summary>
    /// True when this run's channel set intends at least one channel for this workflow that
    /// hasn't been delivered yet (or when the enabled channels can't be resolved).
    /// </summary>
    private async Task<bool> HasWorkForThisRunAsync(
        StatementWorkflow workflow,
        CancellationToken cancellationToken)
    {
        var channelConfigsResult = await _configurationService.GetEnabledChannelsAsync(
            workflow.AccountNumber, cancellationToken);
        if (channelConfigsResult.IsError)
        {
            // Returns true so the main path runs and surfaces the configuration error as a failed
            // attempt instead of silently skipping it.
            return true;
        }

        var implementations = _distributionChannels.ToDictionary(c => c.ChannelType, c => c);
        foreach (var channelConfig in channelConfigsResult.Value.Where(c => _onlyChannels!.Contains(c.Channel)))
        {
            if (!implementations.TryGetValue(channelConfig.Channel, out var channel))
            {
                // A selected channel with no implementation counts as work, so the main path
                // records it as a failure.
                return true;
            }

            if (await channel.IsApplicableAsync(workflow.AccountNumber, cancellationToken))
            {
                // A channel already delivered for this workflow isn't work for this run.
                if (!await _dbContext.StatementDistributions.AnyAsync(
                        d => d.StatementWorkflowId == workflow.Id
                             && d.Channel == channelConfig.Channel
                             && d.Status == DistributionStatus.Completed,
                        cancellationToken))
                {
                    return true;
                }
            }
        }

        // Every selected channel is either already delivered, not applicable or not enabled for
        // this account.
        return false;
    }

    /// <summary>
    /// Build the distribution request from the workflow data.
    /// </summary>
    private StatementDistributionRequest BuildDistributionRequest(StatementWorkflow workflow)
    {
        var extracted = StatementDataExtractor.Extract(workflow.GeneratedStatementJson);

        // Take the period from the ERP's own period when it holds a valid year and month;
        // otherwise fall back to the workflow period.
        var periodYear = workflow.PeriodYear;
        var periodMonth = workflow.PeriodMonth;
        // The ERP period is read as year times 100 plus month. A value such as 200513 passes the
        // range check, but month 13 fails the check below and the workflow period is used.
        if (extracted.ErpPeriod is { } erpPeriod && erpPeriod >= 200001 && erpPeriod <= 210012)
        {
            var erpYear = erpPeriod / 100;
            var erpMonth = erpPeriod % 100;
            if (erpMonth is >= 1 and <= 12)
            {
                periodYear = erpYear;
                periodMonth = erpMonth;
            }
            else
            {
                _logger.LogWarning(
                    "ErpPeriod {ErpPeriod} contains an invalid month component {Month}; falling back to workflow period",
                    erpPeriod,
                    erpMonth);
            }
        }

        // A blank extracted currency falls back to the workflow's currency.
        var statementCurrency = string.IsNullOrWhiteSpace(extracted.CurrencyCode)
            ? workflow.CurrencyCode
            : extracted.CurrencyCode;

        return new StatementDistributionRequest(
            WorkflowId: workflow.Id,
            AccountNumber: workflow.AccountNumber,
            PeriodYear: periodYear,
            PeriodMonth: periodMonth,
            StatementHtml: workflow.GeneratedStatementJson ?? string.Empty,
            StatementPdf: extracted.StatementPdf,
            OutstandingBalance: extracted.OutstandingBalance,
            CurrentCharges: extracted.CurrentCharges,
            StatementDate: extracted.StatementDate ?? DateTimeOffset.UtcNow,
            CustomerName: extracted.CustomerName,
            CustomerEmail: extracted.CustomerEmail,
            CustomerMobile: extracted.CustomerMobile,
            CurrencyCode: statementCurrency,
            DueDate: extracted.DueDate,
            ErpPeriod: extracted.ErpPeriod);
    }

    /// <summary>
    /// Outcome of a single workflow's distribution attempt. Lets the batch loop
    /// distinguish "channels declined, no retry" from "no channel worked" without
    /// re-reading the workflow's terminal state. Deferred (workflow stays in
    /// Generated_ReadyForDistribution; not a failure) is split so the loop can pace
    /// cool-off deferrals and stop the batch when an upstream is unreachable.
    /// </summary>
    private enum WorkflowAttemptOutcome
    {
        Succeeded,
        Failed,
        Skipped,
        Deferred,
        DeferredNoCoolOff,
        DeferredUnreachable,
        NothingForThisRun,
    }

    /// <summary>
    /// Pre-submit this run's deliverable bills to Soltevik's bulk endpoint and cache each bill
    /// result. Nothing is cached for a chunk whose bulk call fails, so those bills take the
    /// per-bill path unchanged.
    /// </summary>
    private async Task BulkSubmitSoltevikBillsAsync(
        List<StatementWorkflow> workflows,
        CancellationToken cancellationToken)
    {
        // Submitting statements to Soltevik must itself be enabled for this engine.
        if (SoltevikDistributionChannel.FirstWithheldCapability(_capabilities) is { } withheld)
        {
            _logger.LogWarning(
                "Bulk Soltevik pre-submit skipped: submitting statements to Soltevik is not enabled for this engine (capability '{Capability}').",
                withheld);
            return;
        }
        // With a filtered channel set that excludes Soltevik the whole pass is skipped; otherwise
        // only workflows with the Soltevik channel enabled take part — the per-bill loop still
        // distributes to every enabled channel normally.
        if (_onlyChannels is not null && !_onlyChannels.Contains(DistributionChannel.Soltevik))
        {
            return;
        }

        if (!_capabilities.IsLive("bulk-bill-import"))
        {
            _logger.LogInformation(
                "Bulk Soltevik pre-submit skipped: capability '{Capability}' is not enabled for this engine. Falling back to per-bill submission.",
                "bulk-bill-import");
            return;
        }

        // The cached tenant short code takes priority over configuration. If both are missing or
        // blank, nothing is pre-submitted.
        var shortCode = _tenantConfigRepository.GetCachedShortCode()
            ?? _configuration[SoltevikConfigurationKeys.GetFullKey("ServiceProviderShortCode")];
        if (string.IsNullOrWhiteSpace(shortCode))
        {
            _logger.LogWarning(
                "Bulk Soltevik submit skipped: ServiceProviderShortCode is not configured.");
            return;
        }

        var billPolicy = await _billPolicyProvider.GetAsync(cancellationToken);

        var pending = new List<(string BillNumber, SoltevikBillSubmissionDto Bill)>();
        foreach (var workflow in workflows)
        {
            // Returning before Activate leaves the bulk context unarmed, so every bill goes
            // through the per-bill path.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var channelsResult = await _configurationService.GetEnabledChannelsAsync(
                workflow.AccountNumber, cancellationToken);
            if (channelsResult.IsError)
            {
                continue;
            }
            // Accounts whose channels cannot be resolved, or that lack Soltevik, are left out. The
            // per-bill loop handles them normally.
            if (!channelsResult.Value.Any(c => c.Channel == DistributionChannel.Soltevik))
            {
                continue;
            }

            var request = BuildDistributionRequest(workflow);
            var buildResult = SoltevikBillBuilder.Build(request, shortCode, billPolicy);
            // Bills that fail to build are left out here and meet the same build step again in the
            // per-bill path.
            if (buildResult.Status == SoltevikBillBuildStatus.Built)
            {
                pending.Add((buildResult.BillNumber!, buildResult.Bill!));
            }
        }

        if (pending.Count == 0)
        {
            return;
        }

        // Arm the bulk context before submitting.
        _bulkContext.Activate();

        // Values below 1 fall back to 200. For example, 450 bills are sent as chunks of 200, 200
        // and 50.
        var chunkSize = _configuration.GetValue<int>(
            "Statements:Distribution:Soltevik:BulkChunkSize", 200);
        if (chunkSize < 1)
        {
            chunkSize = 200;
        }

        _logger.LogInformation(
            "Bulk pre-submitting {Count} Soltevik bills in chunks of {ChunkSize}", pending.Count, chunkSize);

        foreach (var chunk in pending.Chunk(chunkSize))
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            ErrorOr<SoltevikBulkBillResult> batchResult;
            try
            {
                batchResult = await _soltevikService.SubmitBillsAsync(
                    chunk.Select(c => c.Bill).ToList(), cancellationToken);
            }
            catch (SoltevikRateLimitedException rateLimited)
            {
                // Throttled: nothing in the chunk was submitted, so every bill in it defers on
                // the upstream's cool-off and the remaining chunks are left to the per-bill path.
                _logger.LogWarning(
                    "Soltevik throttled bulk submission; deferring {Count} bills (retry-after {RetryAfter}).",
                    chunk.Length, rateLimited.RetryAfter?.ToString() ?? "unspecified");

                foreach (var bill in chunk)
                {
                    _bulkContext.SetResult(bill.BillNumber,
                        new ChannelDistributionResult(
                            IsSuccess: false, ReferenceId: null, ViewLink: null, ErrorMessage: null,
                            Deferred: true, DeferReason: rateLimited.Message,
                            RetryAfter: rateLimited.RetryAfter));
                }

                // Stops the pass so later chunks are not sent into the same throttle. Their bills
                // have no cached result and take the per-bill path.
                return;
            }

            if (batchResult.IsError)
            {
                // A batch-level failure caches nothing: every bill in the chunk falls through
                // to the per-bill path.
                _logger.LogWarning(
                    "Bulk Soltevik submission failed for a chunk of {Count} bills: {Error}. Falling back to per-bill submission.",
                    chunk.Length,
                    string.Join(", ", batchResult.Errors.Select(e => e.Description)));
                continue;
            }

            // Bill numbers are matched by exact ordinal comparison. A duplicate BillNo in the
            // response throws, and that exception ends the pass through the caller's handler.
            var resultsByBill = batchResult.Value.Results.ToDictionary(r => r.BillNo, StringComparer.Ordinal);
            foreach (var bill in chunk)
            {
                if (!resultsByBill.TryGetValue(bill.BillNumber, out var item))
                {
                    continue; // not in the response → per-bill createbill
                }

                // On success, the bill number doubles as the reference id. A failure with no
                // message gets a generic text.
                _bulkContext.SetResult(bill.BillNumber, item.Successful
                    ? new ChannelDistributionResult(true, bill.BillNumber, null)
                    : new ChannelDistributionResult(false, null, null, item.Message ?? "Bill creation failed."));
            }
        }
    }
}
