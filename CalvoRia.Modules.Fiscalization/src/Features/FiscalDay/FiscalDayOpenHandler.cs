/*
 * Opens the fiscal day for a date by reconciling the local FiscalDayWorkflow record with the day
 * status that FDMS reports. A record already marked Open is checked against FDMS first. If FDMS
 * reports the day opened, the call ends. If FDMS reports it closed, RestartAfterClosedOutsideAsync
 * reuses the record. Any other status ends in an error. Otherwise a Closed record is rejected, a
 * PendingOpen or FailedOpen record is retried, or a new record is created. After saving, FDMS
 * status is read again and decides whether to mark the record open, call OpenFiscalDayAsync, or
 * fail. Status changes are written through AddHistoryAndSaveAsync, which also saves them.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CalvoRia.Modules.Fiscalization.Application;
using CalvoRia.Modules.Fiscalization.Domain;
using CalvoRia.Modules.Fiscalization.Services;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Services;

namespace CalvoRia.Modules.Fiscalization.Features.FiscalDay
{
    /// <summary>
    /// Fields are set only in the constructor. The workflow entity is changed in place and
    /// persisted by later SaveChangesAsync calls on the shared context.
    /// </summary>
    public class FiscalDayOpenHandler
    {
        private readonly IFiscalizationDbContext _dbContext;
        private readonly IFdmsDayManagementService _fdmsService;
        private readonly IWorkflowErrorLogger _errorLogger;
        private readonly IConfiguration _configuration;
        private readonly ILogger<FiscalDayOpenHandler> _logger;
        /// <summary>
        /// May be null. In that case the restart path writes its history with the default "could
        /// not be read" wording instead of receipt totals.
        /// </summary>
        private readonly IFiscalDayCounterCalculationService? _counterCalculationService;

        /// <summary>
        /// The counter service is optional. Without it, a day closed outside CalvoRia is still
        /// restarted, but its history message carries no receipt totals.
        /// </summary>
        public FiscalDayOpenHandler(
            IFiscalizationDbContext dbContext,
            IFdmsDayManagementService fdmsService,
            IWorkflowErrorLogger errorLogger,
            IConfiguration configuration,
            ILogger<FiscalDayOpenHandler> logger,
            IFiscalDayCounterCalculationService? counterCalculationService = null)
        {
            _dbContext = dbContext;
            _fdmsService = fdmsService;
            _errorLogger = errorLogger;
            _configuration = configuration;
            _logger = logger;
            _counterCalculationService = counterCalculationService;
        }

        /// <summary>
        /// Returns Success only when the day ends up open in FDMS, whether it was already open or
        /// opened here. Every exception, including cancellation, is caught and returned as a
        /// FiscalDay.OpenError failure rather than thrown.
        /// </summary>
        public async Task<ErrorOr<Success>> ExecuteAsync(
            DateOnly? fiscalDate = null,
            CancellationToken cancellationToken = default)
        {
            // DateTime.Today is the local machine date, so the default target depends on the
            // server's time zone.
            var targetDate = fiscalDate ?? DateOnly.FromDateTime(DateTime.Today);

            _logger.LogInformation("Starting fiscal day open process for {FiscalDate}", targetDate);

            try
            {
                // 1. Check for existing workflow state
                var existingDay = await _dbContext.FiscalDayWorkflows
                    .FirstOrDefaultAsync(fd => fd.FiscalDate == targetDate, cancellationToken);

                // Set after a restart so the create-or-retry branch below is skipped. The
                // restarted record is moved on to PendingOpen, as its history row records.
                var reopenAfterClosedOutside = false;

                // A workflow recorded as Open is verified against ZIMRA before anything is
                // counted or sent. If the day was actually closed outside CalvoRia (portal or
                // FiscalCheck), FDMS returns FiscalDayClosed and the record is restarted for a new day.
                if (existingDay != null && existingDay.Status == FiscalDayWorkflowStatus.Open)
                {
                    // For a record marked Open, this is the first of two status queries. On the
                    // FiscalDayClosed branch, the second query further down makes the actual open
                    // decision.
                    var fdmsStatusCheck = await _fdmsService.GetFiscalDayStatusAsync(cancellationToken);

                    if (fdmsStatusCheck.IsError)
                    {
                        // Returns without changing the record, so an FDMS outage leaves it marked
                        // Open.
                        return ErrorOr<Success>.From(fdmsStatusCheck.Errors);
                    }

                    switch (fdmsStatusCheck.Value)
                    {
                        case Telvonex.FDMS.Contracts.Models.Enums.FiscalDayStatus.FiscalDayOpened:
                            _logger.LogInformation(
                                "Fiscal day {FiscalDate} is already open",
                                targetDate);
                            // Nothing is saved and no history is written, because the record
                            // already agrees with FDMS.
                            return Result.Success;

                        case Telvonex.FDMS.Contracts.Models.Enums.FiscalDayStatus.FiscalDayClosed:
                            await RestartAfterClosedOutsideAsync(existingDay, targetDate, cancellationToken);
                            reopenAfterClosedOutside = true;
                            // Falls through to the save and the second status query instead of
                            // returning.
                            break;

                        case Telvonex.FDMS.Contracts.Models.Enums.FiscalDayStatus.FiscalDayCloseInitiated:
                            // The record stays Open locally, so a later call repeats this check.
                            return Error.Conflict(
                                code: "FiscalDay.CloseInProgress",
                                description: "ZIMRA is still closing the previous fiscal day, so a new one cannot be opened yet.");

                        case Telvonex.FDMS.Contracts.Models.Enums.FiscalDayStatus.FiscalDayCloseFailed:
                            // As with a close in progress, the local record stays Open and is not
                            // marked failed.
                            return Error.Conflict(
                                code: "FiscalDay.PreviousCloseFailed",
                                description: "The previous fiscal day failed to close on ZIMRA, so a new one cannot be opened. Retry the close, or complete it on the ZIMRA portal if a rejected receipt blocks it.");

                        default:
                            return Error.Unexpected(
                                code: "FiscalDay.UnknownStatus",
                                description: $"ZIMRA reported an unknown fiscal day status: {fdmsStatusCheck.Value}.");
                    }
                }

                // Only records that were not just restarted need the closed, retry or create
                // handling.
                if (!reopenAfterClosedOutside)
                {
                    if (existingDay != null)
                    {
                        // A Closed record for this date is final here. The restart path is reached
                        // only for records marked Open.
                        if (existingDay.Status == FiscalDayWorkflowStatus.Closed)
                        {
                            _logger.LogWarning(
                                "Fiscal day {FiscalDate} is already closed, cannot reopen",
                                targetDate);
                            return Error.Conflict(
                                code: "FiscalDay.AlreadyClosed",
                                description: "Fiscal day is already closed");
                        }

                        // For example, a FailedOpen record with RetryCount 2 becomes PendingOpen
                        // with RetryCount 3 before FDMS is asked again. A status not named here
                        // passes through unchanged to the FDMS checks.
                        if (existingDay.Status is FiscalDayWorkflowStatus.PendingOpen or
                            FiscalDayWorkflowStatus.FailedOpen)
                        {
                            _logger.LogInformation(
                                "Retrying failed fiscal day open for {FiscalDate}",
                                targetDate);
                            existingDay.IncrementRetry();
                            existingDay.MarkPendingOpen();
                        }
                    }
                    else
                    {
                        // A date with no record gets a fresh one. The later history rows assume it
                        // starts as PendingOpen.
                        existingDay = FiscalDayWorkflow.Create(targetDate);
                        _dbContext.FiscalDayWorkflows.Add(existingDay);
                    }
                }

                // Persists the new, retried or restarted record before FDMS is contacted, so a
                // failure after this point still leaves it stored.
                await _dbContext.SaveChangesAsync(cancellationToken);

                // 3. Check FDMS status to verify if day is already open
                var statusResult = await _fdmsService.GetFiscalDayStatusAsync(cancellationToken);
                
                if (statusResult.IsError)
                {
                    // a. Update Domain status (will retry later)
                    var errorMessage = string.Join(", ", statusResult.Errors.Select(e => e.Description));
                    // The descriptions are joined with commas. For example, errors "Timeout" and
                    // "Unauthorized" become "Timeout, Unauthorized". The history and error log
                    // then read the stored LastErrorMessage back.
                    existingDay.MarkFailedOpen(errorMessage);
                    // The old status is always written as PendingOpen, whatever the record held
                    // before.
                    await AddHistoryAndSaveAsync(existingDay, "StatusCheck", true, existingDay.LastErrorMessage ?? string.Empty, FiscalDayWorkflowStatus.PendingOpen, FiscalDayWorkflowStatus.FailedOpen, cancellationToken);

                    // b. Log to Error Infrastructure
                    await _errorLogger.LogErrorAsync(
                        existingDay.Id,
                        "FiscalDay",
                        existingDay.LastErrorMessage ?? errorMessage,
                        null,
                        cancellationToken);
                    
                     // c. Logging
                    var maxRetries = _configuration.GetValue<int>(WorkflowConfigurationKeys.MaxRetries, WorkflowConfigurationKeys.DefaultMaxRetries);

                    // Check if max retries exceeded
                    if (existingDay.RetryCount >= maxRetries)
                    {
                        // RetryCount rises only when a PendingOpen or FailedOpen record is
                        // retried, and the check uses >=. For example, with MaxRetries 3, the
                        // failure that occurs at RetryCount 3 moves the record to manual review.
                        existingDay.MarkForManualReview(
                            $"Max retries ({maxRetries}) exceeded: {existingDay.LastErrorMessage}");
                        
                        // The manual-review change comes after the history save, so it needs its
                        // own save. No history row is added for it.
                        await _dbContext.SaveChangesAsync(cancellationToken);
                        
                        _logger.LogCritical(
                            "Fiscal day open marked for manual review after {RetryCount} retries for {FiscalDate}",
                            existingDay.RetryCount,
                            targetDate);
                    }
                    else
                    {
                         _logger.LogError(
                            "Failed to check fiscal day status (Retry {RetryCount}): {Errors}",
                            existingDay.RetryCount,
                            existingDay.LastErrorMessage);
                    }

                    // The FDMS errors are returned unchanged as the call's result.
                    return statusResult.Errors;
                }

                var status = statusResult.Value;

                // 4. If FDMS says day is already open, mark as open in our system
                if (status == Telvonex.FDMS.Contracts.Models.Enums.FiscalDayStatus.FiscalDayOpened)
                {
                    _logger.LogInformation(
                        "Fiscal day is already open in FDMS, marking workflow as open");

                    // DateOnly.ToString() formats with the current culture, so the stored day text
                    // depends on the server's culture settings.
                    existingDay.MarkOpen("FDMS-DEVICE", targetDate.ToString());

                    await AddHistoryAndSaveAsync(existingDay, "Open", false, "Fiscal day was already open in FDMS", FiscalDayWorkflowStatus.PendingOpen, FiscalDayWorkflowStatus.Open, cancellationToken);

                    // Refresh tax configuration as the day is open
                    await _fdmsService.RefreshTaxConfigurationAsync(cancellationToken);

                    return Result.Success;
                }

                // 5. Open fiscal day if FDMS says it's not open
                if (status == Telvonex.FDMS.Contracts.Models.Enums.FiscalDayStatus.FiscalDayClosed)
                {
                    // Reached whenever the second query reports closed, both for ordinary opens
                    // and after a restart.
                    var openResult = await _fdmsService.OpenFiscalDayAsync(cancellationToken);

                    if (openResult.IsError)
                    {
                        var errorMsg = string.Join(", ", openResult.Errors.Select(e => e.Description));
                        // Failure handling mirrors the status-check branch: mark FailedOpen, write
                        // history, log the error, then compare RetryCount with the configured
                        // maximum.
                        existingDay.MarkFailedOpen(errorMsg);
                        await AddHistoryAndSaveAsync(existingDay, "Open", true, existingDay.LastErrorMessage ?? string.Empty, FiscalDayWorkflowStatus.PendingOpen, FiscalDayWorkflowStatus.FailedOpen, cancellationToken);

                        await _errorLogger.LogErrorAsync(
                            existingDay.Id,
                            "FiscalDay",
                            existingDay.LastErrorMessage ?? errorMsg,
                            null,
                            cancellationToken);

                        // The limit is read from configuration on every failure, so a changed
                        // setting applies to the next attempt.
                        var maxRetries = _configuration.GetValue<int>(WorkflowConfigurationKeys.MaxRetries, WorkflowConfigurationKeys.DefaultMaxRetries);
                        if (existingDay.RetryCount >= maxRetries)
                        {
                            existingDay.MarkForManualReview($"Max retries ({maxRetries}) exceeded: {existingDay.LastErrorMessage}");
                            await _dbContext.SaveChangesAsync(cancellationToken);
                            _logger.LogCritical("Fiscal day open marked for manual review after {RetryCount} retries for {FiscalDate}", existingDay.RetryCount, targetDate);
                        }
                        else
                        {
                            _logger.LogError(
                                "Failed to open fiscal day (Retry {RetryCount}): {Errors}",
                                existingDay.RetryCount,
                                existingDay.LastErrorMessage);
                        }

                        return openResult.Errors;
                    }
                    
                    // The record is marked open and saved before the tax configuration refresh, so
                    // the open is recorded even if the refresh has problems.
                    existingDay.MarkOpen("FDMS-DEVICE", targetDate.ToString());
                    await AddHistoryAndSaveAsync(existingDay, "Open", false, "Fiscal day opened successfully", FiscalDayWorkflowStatus.PendingOpen, FiscalDayWorkflowStatus.Open, cancellationToken);

                    _logger.LogInformation(
                        "Fiscal day {FiscalDate} opened successfully",
                        targetDate);

                    // Refresh tax configuration after successful open
                     await _fdmsService.RefreshTaxConfigurationAsync(cancellationToken);

                    return Result.Success;
                }

                // Reached when the second query returns any status other than opened or closed.
                // Unlike the first check, this marks the record FailedOpen. Neither RetryCount nor
                // the manual-review limit is involved here.
                _logger.LogWarning(
                    "Cannot open fiscal day - unexpected FDMS status: {Status}",
                    status);
                 existingDay.MarkFailedOpen($"Unexpected FDMS status: {status}");
                 await AddHistoryAndSaveAsync(existingDay, "Open", true, existingDay.LastErrorMessage ?? string.Empty, FiscalDayWorkflowStatus.PendingOpen, FiscalDayWorkflowStatus.FailedOpen, cancellationToken);

                return Error.Failure(
                    code: "FiscalDay.UnexpectedStatus",
                    description: existingDay.LastErrorMessage ?? "Unexpected FDMS status");
            }
            catch (Exception ex)
            {
                // Changes saved before the exception stay saved. Only the in-memory outcome is
                // turned into a failure.
                _logger.LogError(ex, "Error opening fiscal day");
                return Error.Failure(
                    code: "FiscalDay.OpenError",
                    description: ex.Message);
            }
        }

        /// <summary>
        /// Builds a summary of the receipts for the date, calls RestartForNewDay on the workflow,
        /// then writes a Reconcile history row from Open to PendingOpen and saves. The caller
        /// continues with a normal open afterwards.
        /// </summary>
        private async Task RestartAfterClosedOutsideAsync(
            FiscalDayWorkflow workflow,
            DateOnly fiscalDate,
            CancellationToken cancellationToken)
        {
            // Kept when there is no counter service or when counting fails, so the history message
            // is always complete text.
            var held = "its receipt totals could not be read";

            // Counting is optional and its failure is only logged. The restart goes ahead either
            // way.
            if (_counterCalculationService != null)
            {
                var counterResult = await _counterCalculationService.CalculateCountersAsync(fiscalDate, cancellationToken);

                if (counterResult.IsError)
                {
                    _logger.LogWarning(
                        "Could not total the receipts of the day closed outside CalvoRia for {FiscalDate}: {Errors}",
                        fiscalDate,
                        string.Join(", ", counterResult.Errors.Select(e => e.Description)));
                }
                else
                {
                    var counters = counterResult.Value;
                    // Net sales are sales minus refunds. For example, 12 transactions with sales
                    // 1000, refunds 150 and VAT 130 give "12 transaction(s), net sales 850, VAT
                    // 130".
                    held = $"{counters.TransactionCount} transaction(s), " +
                           $"net sales {counters.TotalSalesAmount - counters.TotalRefundAmount}, " +
                           $"VAT {counters.TotalVatAmount}";
                }
            }

            // Counting is done by fiscalDate before this call, so the totals describe the day that
            // was closed outside CalvoRia, not the new one.
            workflow.RestartForNewDay();

            await AddHistoryAndSaveAsync(
                workflow,
                "Reconcile",
                false,
                "ZIMRA reports this fiscal day closed, but it was closed outside CalvoRia (portal or "
                + "FiscalCheck). The day held " + held + ". The record is reused to open a new fiscal day "
                + "for the same date.",
                FiscalDayWorkflowStatus.Open,
                FiscalDayWorkflowStatus.PendingOpen,
                cancellationToken);

            _logger.LogWarning(
                "Fiscal day {FiscalDate} was recorded as open but ZIMRA had closed it; starting a new fiscal day on the same record",
                fiscalDate);
        }

        /// <summary>
        /// Adds one history row and saves every pending change on the context, including a status
        /// change made on the workflow just before. The status change and its history are therefore
        /// persisted together. The old and new statuses are taken from the caller, not read from
        /// the workflow.
        /// </summary>
        private async Task AddHistoryAndSaveAsync(FiscalDayWorkflow workflow, string operation, bool isError, string message, FiscalDayWorkflowStatus oldStatus, FiscalDayWorkflowStatus newStatus, CancellationToken cancellationToken)
        {
            // The timestamp is UTC, while the fiscal date itself comes from the local clock.
            var history = new FiscalDayWorkflowHistory
            {
                FiscalDayWorkflowId = workflow.Id,
                Timestamp = DateTimeOffset.UtcNow,
                Operation = operation,
                IsError = isError,
                Message = message,
                OldStatus = oldStatus,
                NewStatus = newStatus
            };
            _dbContext.FiscalDayWorkflowHistories.Add(history);
            await _dbContext.SaveChangesAsync(cancellationToken);
        }
    }
}
