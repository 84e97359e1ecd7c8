/*
 * Closes one fiscal day by moving its local workflow record through a small state machine while
 * asking the FDMS service for the day's status. ExecuteAsync loads the workflow for the target
 * date and saves PendingClose before any remote call. It then asks FDMS for the current day status
 * and either closes the day there, adopts an FDMS-side close, or records a failure. On success the
 * workflow becomes Closed, with counters calculated from local receipts; on failure it becomes
 * FailedClose, and past the configured retry limit it is sent to manual review. Most of these
 * transitions are saved together with a history row through AddHistoryAndSaveAsync.
 */
using CalvoRia.Modules.Fiscalization.Application;
using CalvoRia.Modules.Fiscalization.Domain;
using CalvoRia.Modules.Fiscalization.Services;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Services;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Features.FiscalDay;

/// <summary>
/// Handler for fiscal day close operations.
/// Flow: Check FDMS status -> Close fiscal day
/// Counters are calculated from local receipts and stored with the closed workflow.
/// </summary>
public class FiscalDayCloseHandler(
    IFiscalizationDbContext dbContext,
    IFdmsDayManagementService fdmsService,
    IFiscalDayCounterCalculationService counterCalculationService,
    IWorkflowErrorLogger errorLogger,
    IConfiguration configuration,
    ILogger<FiscalDayCloseHandler> logger)
{
    private readonly IFiscalizationDbContext _dbContext = dbContext;
    private readonly IFdmsDayManagementService _fdmsService = fdmsService;
    private readonly IFiscalDayCounterCalculationService _counterCalculationService = counterCalculationService;
    private readonly IWorkflowErrorLogger _errorLogger = errorLogger;
    /// <summary>
    /// Read only to get the retry limit in the two FDMS failure branches.
    /// </summary>
    private readonly IConfiguration _configuration = configuration;
    private readonly ILogger<FiscalDayCloseHandler> _logger = logger;

    /// <summary>
    /// Returns Success when the day is closed now or was already closed, and returns errors
    /// otherwise. Exceptions are caught and turned into a Failure error rather than thrown.
    /// </summary>
    public async Task<ErrorOr<Success>> ExecuteAsync(
        DateOnly? fiscalDate = null,
        CancellationToken cancellationToken = default)
    {
        // With no date given, the server's local calendar date is used, not a UTC date.
        var targetDate = fiscalDate ?? DateOnly.FromDateTime(DateTime.Today);

        _logger.LogInformation("Starting fiscal day close process for {FiscalDate}", targetDate);

        // Declared outside the try so the catch block can still update the workflow.
        FiscalDayWorkflow? existingDay = null;
        // Lets the catch write FailedClose only after PendingClose has been saved. An exception
        // before that point, such as in the initial query, leaves the stored status unchanged.
        var pendingCloseSaved = false;

        try
        {
            // Step 1: Check if fiscal day is already closed in our workflow
            existingDay = await _dbContext.FiscalDayWorkflows
                .FirstOrDefaultAsync(fd => fd.FiscalDate == targetDate, cancellationToken);

            if (existingDay is null)
            {
                _logger.LogWarning("No fiscal day workflow found for {FiscalDate}", targetDate);
                return Error.NotFound("FiscalDay.NotFound", $"No fiscal day workflow found for {targetDate}");
            }

            // Closing an already closed day is a no-op success, so repeated runs for the same date
            // do no harm.
            if (existingDay.Status == FiscalDayWorkflowStatus.Closed)
            {
                _logger.LogInformation("Fiscal day {FiscalDate} is already closed", targetDate);
                return Result.Success;
            }

            // Only Open and FailedClose may go on. A day left in PendingClose, for example by a
            // crash after the save below, gets a Validation error here on every later run.
            if (existingDay.Status != FiscalDayWorkflowStatus.Open
                && existingDay.Status != FiscalDayWorkflowStatus.FailedClose)
            {
                _logger.LogWarning("Cannot close fiscal day {FiscalDate} - status is {Status}",
                    targetDate, existingDay.Status);
                return Error.Validation("FiscalDay.CannotClose", $"Cannot close fiscal day with status {existingDay.Status}");
            }

            if (existingDay.Status == FiscalDayWorkflowStatus.FailedClose)
            {
                _logger.LogInformation(
                    "Retrying close of fiscal day {FiscalDate} after a previous failure: {LastError}",
                    targetDate, existingDay.LastErrorMessage);
            }

            // Mark as pending close
            existingDay.MarkPendingClose();
            // PendingClose is saved before any FDMS call. A crash after this point leaves the day
            // PendingClose, which the status gate rejects on later runs.
            await _dbContext.SaveChangesAsync(cancellationToken);
            // From here on, any exception in the catch block moves the day from PendingClose to
            // FailedClose.
            pendingCloseSaved = true;

            // Step 2: Check FDMS status
            var statusResult = await _fdmsService.GetFiscalDayStatusAsync(cancellationToken);

            // A failed status check does not reach FDMS close at all, but it still counts as a
            // failed close attempt.
            if (statusResult.IsError)
            {
                var errorMessage = string.Join(", ", statusResult.Errors.Select(e => e.Description));
                existingDay.MarkFailedClose(errorMessage);

                // The history row records the move from PendingClose to FailedClose. If
                // LastErrorMessage is null, an empty message is stored.
                await AddHistoryAndSaveAsync(existingDay, "StatusCheck", true, existingDay.LastErrorMessage ?? string.Empty, FiscalDayWorkflowStatus.PendingClose, FiscalDayWorkflowStatus.FailedClose, cancellationToken);

                // Log to structured error logging
                await _errorLogger.LogErrorAsync(existingDay.Id, "FiscalDay", existingDay.LastErrorMessage ?? errorMessage, cancellationToken: cancellationToken);

                // Check max retries from configuration
                var maxRetries = _configuration.GetValue<int>(WorkflowConfigurationKeys.MaxRetries, WorkflowConfigurationKeys.DefaultMaxRetries);
                // RetryCount is compared as MarkFailedClose left it. With a limit of 3, a
                // RetryCount of 3 or more sends the day to manual review, which the status gate
                // then rejects.
                if (existingDay.RetryCount >= maxRetries)
                {
                    existingDay.MarkForManualReview($"Max retries ({maxRetries}) exceeded: {existingDay.LastErrorMessage}");
                    // The manual review change is saved on its own, with no history row of its
                    // own.
                    await _dbContext.SaveChangesAsync(cancellationToken);
                    _logger.LogCritical("Fiscal day close marked for manual review after {RetryCount} retries for {FiscalDate}",
                        existingDay.RetryCount, targetDate);
                }
                else
                {
                    _logger.LogError("Failed to check fiscal day status before closing (Retry {RetryCount}): {Errors}",
                        existingDay.RetryCount, existingDay.LastErrorMessage);
                }

                // The FDMS errors go back to the caller unchanged, in both the retry and the
                // manual review cases.
                return statusResult.Errors;
            }

            var currentStatus = statusResult.Value;

            // Step 3: Handle different FDMS statuses
            if (currentStatus == Telvonex.FDMS.Contracts.Models.Enums.FiscalDayStatus.FiscalDayClosed) // Already closed in FDMS
            {
                _logger.LogInformation("Fiscal day is already closed in FDMS, marking workflow as closed");

                // Calculate counters even when day was already closed in FDMS
                var counterResult = await _counterCalculationService.CalculateCountersAsync(targetDate, cancellationToken);
                if (counterResult.IsError)
                {
                    _logger.LogWarning("Failed to calculate counters for already-closed day {FiscalDate}: {Errors}",
                        targetDate, string.Join(", ", counterResult.Errors.Select(e => e.Description)));
                    // A failed counter calculation does not block the close. The workflow is
                    // closed with zero count and amounts, and only a warning is logged.
                    existingDay.MarkClosed(0, 0m, 0m);
                }
                else
                {
                    var counters = counterResult.Value;
                    // The stored amount is net of refunds: sales of 1000 with refunds of 150 give
                    // 850.
                    existingDay.MarkClosed(
                        counters.TransactionCount,
                        counters.TotalSalesAmount - counters.TotalRefundAmount,
                        counters.TotalVatAmount);
                }

                await AddHistoryAndSaveAsync(existingDay, "Close", false, "Fiscal day was already closed in FDMS", FiscalDayWorkflowStatus.PendingClose, FiscalDayWorkflowStatus.Closed, cancellationToken);

                return Result.Success;
            }

            // Only an opened day is actually closed through FDMS; each other status falls through
            // to the failure path below.
            if (currentStatus == Telvonex.FDMS.Contracts.Models.Enums.FiscalDayStatus.FiscalDayOpened) // Opened - ready to close
            {
                // Step 4: Close the fiscal day
                var closeResult = await _fdmsService.CloseFiscalDayAsync(cancellationToken);

                // A failed FDMS close follows the same FailedClose, history, error log and retry
                // limit steps as a failed status check.
                if (closeResult.IsError)
                {
                    var errorMessage = string.Join(", ", closeResult.Errors.Select(e => e.Description));
                    existingDay.MarkFailedClose(errorMessage);

                    await AddHistoryAndSaveAsync(existingDay, "Close", true, existingDay.LastErrorMessage ?? string.Empty, FiscalDayWorkflowStatus.PendingClose, FiscalDayWorkflowStatus.FailedClose, cancellationToken);

                    // Log to structured error logging
                    await _errorLogger.LogErrorAsync(existingDay.Id, "FiscalDay", existingDay.LastErrorMessage ?? errorMessage, cancellationToken: cancellationToken);

                    // Check max retries from configuration
                    var maxRetries = _configuration.GetValue<int>(WorkflowConfigurationKeys.MaxRetries, WorkflowConfigurationKeys.DefaultMaxRetries);
                    if (existingDay.RetryCount >= maxRetries)
                    {
                        existingDay.MarkForManualReview($"Max retries ({maxRetries}) exceeded: {existingDay.LastErrorMessage}");
                        await _dbContext.SaveChangesAsync(cancellationToken);
                        _logger.LogCritical("Fiscal day close marked for manual review after {RetryCount} retries for {FiscalDate}",
                            existingDay.RetryCount, targetDate);
                    }
                    else
                    {
                        _logger.LogError("Failed to close fiscal day (Retry {RetryCount}): {Errors}",
                            existingDay.RetryCount, existingDay.LastErrorMessage);
                    }
                    return closeResult.Errors;
                }

                // Used only for the ClosedAt time written into the history message.
                var closeData = closeResult.Value;

                // Calculate counters before marking closed
                var counterResult = await _counterCalculationService.CalculateCountersAsync(targetDate, cancellationToken);
                if (counterResult.IsError)
                {
                    _logger.LogWarning("Failed to calculate counters for fiscal day close {FiscalDate}: {Errors}",
                        targetDate, string.Join(", ", counterResult.Errors.Select(e => e.Description)));
                    existingDay.MarkClosed(0, 0m, 0m);
                }
                else
                {
                    var counters = counterResult.Value;
                    existingDay.MarkClosed(
                        counters.TransactionCount,
                        counters.TotalSalesAmount - counters.TotalRefundAmount,
                        counters.TotalVatAmount);
                }

                await AddHistoryAndSaveAsync(existingDay, "Close", false, $"Fiscal day closed successfully at {closeData.ClosedAt}", FiscalDayWorkflowStatus.PendingClose, FiscalDayWorkflowStatus.Closed, cancellationToken);

                _logger.LogInformation("Fiscal day {FiscalDate} closed successfully", targetDate);
                return Result.Success;
            }

            // Unexpected status
            _logger.LogWarning("Cannot close fiscal day - unexpected FDMS status: {Status}", currentStatus);
            // Any FDMS status other than closed or opened lands here. Unlike the other failure
            // branches, this path does not check the retry limit or call the structured error
            // logger.
            existingDay.MarkFailedClose($"Unexpected FDMS status: {currentStatus}");
            await AddHistoryAndSaveAsync(existingDay, "Close", true, existingDay.LastErrorMessage ?? string.Empty, FiscalDayWorkflowStatus.PendingClose, FiscalDayWorkflowStatus.FailedClose, cancellationToken);
            return Error.Failure("FiscalDay.UnexpectedStatus", existingDay.LastErrorMessage ?? "Unexpected FDMS status");
        }
        catch (Exception ex)
        {
            // Covers exceptions from the database, FDMS, the counter service and the error logger
            // alike.
            _logger.LogError(ex, "Error closing fiscal day");
            if (pendingCloseSaved && existingDay is not null)
            {
                try
                {
                    existingDay.MarkFailedClose(ex.Message);
                    // CancellationToken.None lets FailedClose be saved even when the request was
                    // cancelled. Without it the day would stay PendingClose and be rejected on
                    // every retry.
                    await _dbContext.SaveChangesAsync(CancellationToken.None);
                }
                catch (Exception saveEx)
                {
                    // A failed save here is only logged, so the caller still gets the original
                    // error below.
                    _logger.LogError(saveEx, "Failed to mark fiscal day {FiscalDate} as failed close", targetDate);
                }
            }
            // Only the exception message is returned; the full exception is kept only in the log.
            return Error.Failure("FiscalDay.CloseError", ex.Message);
        }
    }

    /// <summary>
    /// Adds a FiscalDayWorkflowHistory entry in the same transaction as the workflow entity
    /// and persists all changes with a single SaveChangesAsync call.
    /// </summary>
    private async Task AddHistoryAndSaveAsync(
        FiscalDayWorkflow workflow,
        string operation,
        bool isError,
        string message,
        FiscalDayWorkflowStatus oldStatus,
        FiscalDayWorkflowStatus newStatus,
        CancellationToken cancellationToken)
    {
        // The entry is linked by the workflow's Id and stamped with the current UTC time. The
        // caller supplies the old and new statuses, which are not read from the workflow.
        var historyEntry = new FiscalDayWorkflowHistory
        {
            FiscalDayWorkflowId = workflow.Id,
            Timestamp = DateTimeOffset.UtcNow,
            Operation = operation,
            IsError = isError,
            Message = message,
            OldStatus = oldStatus,
            NewStatus = newStatus
        };

        _dbContext.FiscalDayWorkflowHistories.Add(historyEntry);
        // One save writes the history row together with every pending change to the workflow. This
        // is why the Mark calls come before this method, so that the status and its history row
        // are saved together.
        await _dbContext.SaveChangesAsync(cancellationToken);
    }
}
