using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Extensions;
using ErrorOr;
using System.ComponentModel.DataAnnotations.Schema;

namespace CalvoRia.Modules.Fiscalization.Domain;

/// <summary>
/// Persistent workflow state for a single fiscal day, driving the unified FDMS daily cycle.
/// Tracks baseline initialization through physical opening to daily closure and eventual termination.
/// </summary>
public class FiscalDayWorkflow : AuditableEntity
{
    /// <summary>
    /// Concurrency token that increments on each transition for optimistic locking.
    /// </summary>
    public int ConcurrencyToken { get; private set; }

    /// <summary>
    /// The actual fiscal date (device local timezone) represented by this workflow record.
    /// </summary>
    public DateOnly FiscalDate { get; private set; }

    /// <summary>
    /// Current lifecycle status of this fiscal day.
    /// </summary>
    public FiscalDayWorkflowStatus Status { get; private set; } = FiscalDayWorkflowStatus.PendingOpen;

    /// <summary>
    /// Timestamp when the fiscal day was successfully opened.
    /// </summary>
    public long? OpenedAtTimestamp { get; private set; }

    /// <summary>
    /// Domain representation of OpenedAtTimestamp.
    /// </summary>
    [NotMapped]
    public DateTimeOffset? OpenedAt
    {
        // Milliseconds since the Unix epoch in UTC; a null column maps to a null OpenedAt, so "not
        // yet opened" survives the round trip.
        get => OpenedAtTimestamp.FromUnixTimeMilliseconds();
        private set => OpenedAtTimestamp = value?.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Timestamp when the fiscal day was successfully closed.
    /// </summary>
    public long? ClosedAtTimestamp { get; private set; }

    /// <summary>
    /// Domain representation of ClosedAtTimestamp.
    /// </summary>
    [NotMapped]
    public DateTimeOffset? ClosedAt
    {
        // Same millisecond encoding as OpenedAt; null means the day has not been closed.
        get => ClosedAtTimestamp.FromUnixTimeMilliseconds();
        private set => ClosedAtTimestamp = value?.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// FDMS-assigned device ID for the day's operations. Empty until the day is opened.
    /// </summary>
    public string DeviceId { get; private set; } = null!;

    /// <summary>
    /// FDMS-assigned unique day identifier. Set when the day is opened.
    /// </summary>
    public string FdmsDayId { get; private set; } = null!;

    /// <summary>
    /// Number of transactions submitted and finalized for this day.
    /// </summary>
    public int TransactionCount { get; private set; }

    /// <summary>
    /// Total turnover amount calculated and confirmed by FDMS during day closure.
    /// </summary>
    public decimal TotalAmount { get; private set; }

    /// <summary>
    /// Total VAT amount calculated and confirmed by FDMS during day closure.
    /// </summary>
    public decimal TotalVat { get; private set; }

    /// <summary>
    /// Last error message encountered during processing attempts.
    /// </summary>
    public string? LastErrorMessage { get; private set; }

    /// <summary>
    /// Number of times this workflow operation has been retried.
    /// </summary>
    public int RetryCount { get; private set; }

    /// <summary>
    /// JSON representation of the FiscalDayCounters array submitted to FDMS during closure.
    /// Null if the day has not been closed yet.
    /// </summary>
    public string? ClosureReportJson { get; private set; }

    /// <summary>
    /// Factory method to create a new FiscalDayWorkflow in the PendingOpen state.
    /// </summary>
    /// <param name="fiscalDate">The fiscal date in device local timezone.</param>
    /// <returns>A new FiscalDayWorkflow instance.</returns>
    public static FiscalDayWorkflow Create(DateOnly fiscalDate)
    {
        // Counters start at zero so a fresh day never inherits totals; DeviceId and FdmsDayId stay
        // unset until MarkOpen supplies them.
        var workflow = new FiscalDayWorkflow
        {
            FiscalDate = fiscalDate,
            Status = FiscalDayWorkflowStatus.PendingOpen,
            RetryCount = 0,
            TransactionCount = 0,
            TotalAmount = 0,
            TotalVat = 0
        };

        // Explicitly set the Created timestamp using UTC
        workflow.Created = DateTimeOffset.UtcNow;

        // Guid.Empty marks the system/anonymous creator
        workflow.CreatedBy = Guid.Empty;

        return workflow;
    }

    /// <summary>
    /// Marks the fiscal day as successfully opened with FDMS assignment.
    /// </summary>
    /// <param name="deviceId">FDMS-assigned device ID confirmed during open.</param>
    /// <param name="fdmsDayId">FDMS-assigned unique day identifier.</param>
    /// <returns>Success or validation error.</returns>
    public ErrorOr<Success> MarkOpen(string deviceId, string fdmsDayId)
    {
        // Both FDMS identifiers are checked before the status check, so a blank ID is reported as
        // a validation error even from a status that could not open anyway.
        if (string.IsNullOrWhiteSpace(deviceId))
            return Error.Validation("FiscalDayWorkflow.InvalidDeviceId", "Device ID cannot be empty");

        if (string.IsNullOrWhiteSpace(fdmsDayId))
            return Error.Validation("FiscalDayWorkflow.InvalidFdmsDayId", "FDMS day ID cannot be empty");

        // Only PendingOpen may move to Open; a FailedOpen day must go back through PendingOpen
        // first.
        var validationResult = ValidateStatusTransition(FiscalDayWorkflowStatus.Open);
        if (validationResult.IsError)
            return validationResult.Errors;

        DeviceId = deviceId;
        FdmsDayId = fdmsDayId;
        Status = FiscalDayWorkflowStatus.Open;
        OpenedAt = DateTimeOffset.UtcNow;
        LastErrorMessage = null;
        // A successful open resets RetryCount, so retries spent on opening do not count against
        // the later close.
        RetryCount = 0;
        // Every state change bumps the token; a concurrent writer holding the old value will
        // conflict on save instead of overwriting this transition.
        ConcurrencyToken++;

        return Result.Success;
    }

    // -------------------------------------------------------------------------
    // Resets a previous-day Open record back to PendingOpen so the worker can
    // process opening for the current calendar day. Clears all FDMS-related
    // fields that belong to the closed day.
    // -------------------------------------------------------------------------
    public ErrorOr<Success> RestartForNewDay()
    {
        // Only an Open day can be recycled; a Closed day is terminal and the failed states have
        // their own retry paths.
        if (Status != FiscalDayWorkflowStatus.Open)
            return Error.Validation(
                "FiscalDayWorkflow.InvalidStatusForRestart",
                $"Cannot restart a fiscal day record from status {Status}, expected Open");

        // This path sets the status directly and skips ValidateStatusTransition, because the table
        // has no Open to PendingOpen edge.
        Status = FiscalDayWorkflowStatus.PendingOpen;
        // DeviceId is kept, since the device stays the same across days, while FdmsDayId is
        // cleared because it belonged only to the previous day.
        FdmsDayId = null!;
        // The timestamps are cleared so that OpenedAt.HasValue is false again;
        // RetryFromManualReview relies on that to choose PendingOpen.
        OpenedAtTimestamp = null;
        ClosedAtTimestamp = null;
        TransactionCount = 0;
        TotalAmount = 0;
        TotalVat = 0;
        ClosureReportJson = null;
        LastErrorMessage = null;
        RetryCount = 0;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Puts a failed open back to PendingOpen, the one status Open is reached from, for a retry.
    /// </summary>
    public ErrorOr<Success> MarkPendingOpen()
    {
        var validationResult = ValidateStatusTransition(FiscalDayWorkflowStatus.PendingOpen);
        if (validationResult.IsError)
            return validationResult.Errors;

        Status = FiscalDayWorkflowStatus.PendingOpen;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Marks the fiscal day as pending closure.
    /// </summary>
    /// <returns>Success or validation error.</returns>
    public ErrorOr<Success> MarkPendingClose()
    {
        // Reachable from Open or FailedClose; from PendingOpen this is rejected, so a day that
        // never opened cannot be closed.
        var validationResult = ValidateStatusTransition(FiscalDayWorkflowStatus.PendingClose);
        if (validationResult.IsError)
            return validationResult.Errors;

        Status = FiscalDayWorkflowStatus.PendingClose;
        LastErrorMessage = null;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Marks the fiscal day as successfully closed with finalized counters from FDMS.
    /// </summary>
    /// <param name="transactionCount">Confirmed transaction count from FDMS closure response.</param>
    /// <param name="totalAmount">Confirmed total turnover from FDMS closure response.</param>
    /// <param name="totalVat">Confirmed total VAT from FDMS closure response.</param>
    /// <param name="closureReportJson">Serialized FiscalDayCounters submitted to FDMS during close.</param>
    /// <returns>Success or validation error.</returns>
    public ErrorOr<Success> MarkClosed(
        int transactionCount, decimal totalAmount, decimal totalVat,
        string? closureReportJson = null)
    {
        // The checks run before the status check, so the totals are stored only when all three are
        // non-negative; zero is allowed for a day with no sales.
        if (transactionCount < 0)
            return Error.Validation("FiscalDayWorkflow.InvalidTransactionCount", "Transaction count cannot be negative");

        if (totalAmount < 0)
            return Error.Validation("FiscalDayWorkflow.InvalidTotalAmount", "Total amount cannot be negative");

        if (totalVat < 0)
            return Error.Validation("FiscalDayWorkflow.InvalidTotalVat", "Total VAT cannot be negative");

        // Only PendingClose may become Closed, so every successful close first passes through
        // MarkPendingClose.
        var validationResult = ValidateStatusTransition(FiscalDayWorkflowStatus.Closed);
        if (validationResult.IsError)
            return validationResult.Errors;

        TransactionCount = transactionCount;
        TotalAmount = totalAmount;
        TotalVat = totalVat;
        ClosureReportJson = closureReportJson;
        Status = FiscalDayWorkflowStatus.Closed;
        // Set after the totals, so a Closed record always carries both its counters and its
        // ClosedAt time.
        ClosedAt = DateTimeOffset.UtcNow;
        LastErrorMessage = null;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Marks the fiscal day as failed during opening with an error message.
    /// </summary>
    /// <param name="errorMessage">Description of the failure that occurred.</param>
    /// <returns>Success or validation error.</returns>
    public ErrorOr<Success> MarkFailedOpen(string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(errorMessage))
            return Error.Validation("FiscalDayWorkflow.InvalidErrorMessage", "Error message cannot be empty");

        // Sets the status with no transition check, so this succeeds from any status, including
        // Closed.
        Status = FiscalDayWorkflowStatus.FailedOpen;
        LastErrorMessage = errorMessage;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Marks the fiscal day as failed during closure with an error message.
    /// </summary>
    /// <param name="errorMessage">Description of the failure that occurred.</param>
    /// <returns>Success or validation error.</returns>
    public ErrorOr<Success> MarkFailedClose(string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(errorMessage))
            return Error.Validation("FiscalDayWorkflow.InvalidErrorMessage", "Error message cannot be empty");

        // Like MarkFailedOpen, this skips the transition table; RetryCount is left as it is so
        // CanRetry keeps counting attempts.
        Status = FiscalDayWorkflowStatus.FailedClose;
        LastErrorMessage = errorMessage;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Records an error message and increments the concurrency token.
    /// Used to document issues during processing while keeping workflow alive for retries.
    /// </summary>
    /// <param name="errorMessage">Description of the error that occurred.</param>
    public void RecordError(string errorMessage)
    {
        // The status is left unchanged; a null or empty message is accepted here, unlike in the
        // Mark* failure methods.
        LastErrorMessage = errorMessage;
        ConcurrencyToken++;
    }

    /// <summary>
    /// Increments the retry counter and updates concurrency token.
    /// </summary>
    public void IncrementRetry()
    {
        RetryCount++;
        ConcurrencyToken++;
    }

    /// <summary>
    /// Marks the workflow as requiring manual review after repeated failures.
    /// Transitions the status to ManualReviewRequired and stops automatic retry attempts.
    /// </summary>
    /// <param name="reason">Description of why manual review is required.</param>
    /// <returns>Success or validation error if transition is invalid.</returns>
    public ErrorOr<Success> MarkForManualReview(string reason)
    {
        // Only FailedOpen and FailedClose may escalate; a healthy or pending day cannot be parked
        // for review.
        if (!IsFailed())
            return Error.Validation("FiscalDayWorkflow.InvalidStatusForManualReview",
                $"Cannot mark workflow for manual review from status {Status}. Only failed statuses are allowed.");

        Status = FiscalDayWorkflowStatus.ManualReviewRequired;
        LastErrorMessage = reason;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Resets the workflow for a new retry attempt from manual review status.
    /// Transitions back to PendingClose if the day had been opened, otherwise to PendingOpen.
    /// </summary>
    /// <returns>Success or validation error if transition is invalid.</returns>
    public ErrorOr<Success> RetryFromManualReview()
    {
        if (Status != FiscalDayWorkflowStatus.ManualReviewRequired)
            return Error.Validation("FiscalDayWorkflow.InvalidStatusForRetry",
                $"Cannot retry from status {Status}, expected ManualReviewRequired");

        // OpenedAt is the signal used to pick the step: a day that was opened at FDMS resumes at
        // closing rather than opening again.
        Status = OpenedAt.HasValue ? FiscalDayWorkflowStatus.PendingClose : FiscalDayWorkflowStatus.PendingOpen;
        // The counter resets so the automatic retry budget applies afresh after a human
        // intervenes.
        RetryCount = 0;
        LastErrorMessage = null;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Checks if the workflow can still be retried based on retry count.
    /// </summary>
    /// <param name="maxRetries">Maximum allowed retries.</param>
    /// <returns>True if retry is permitted; false otherwise.</returns>
    public bool CanRetry(int maxRetries)
    {
        // Example: with maxRetries 3, RetryCount 0, 1 and 2 allow a retry and 3 stops it; a Closed
        // day is never retried.
        return RetryCount < maxRetries && Status != FiscalDayWorkflowStatus.Closed;
    }

    /// <summary>
    /// Checks if the day is currently open for transaction submission.
    /// </summary>
    /// <returns>True if status is Open; false otherwise.</returns>
    public bool IsOpen()
    {
        return Status == FiscalDayWorkflowStatus.Open;
    }

    /// <summary>
    /// Checks if the day has been successfully closed.
    /// </summary>
    /// <returns>True if status is Closed; false otherwise.</returns>
    public bool IsClosed()
    {
        return Status == FiscalDayWorkflowStatus.Closed;
    }

    /// <summary>
    /// Checks if the day is in a failed state requiring attention.
    /// </summary>
    /// <returns>True if status is FailedOpen or FailedClose; false otherwise.</returns>
    public bool IsFailed()
    {
        return Status == FiscalDayWorkflowStatus.FailedOpen ||
               Status == FiscalDayWorkflowStatus.FailedClose;
    }

    /// <summary>
    /// Validates that the transition from current status to new status is allowed.
    /// Enforces the state machine defined in the workflow.
    /// </summary>
    /// <param name="newStatus">The target status to transition to.</param>
    /// <returns>Success if transition is valid; validation error otherwise.</returns>
    private ErrorOr<Success> ValidateStatusTransition(FiscalDayWorkflowStatus newStatus)
    {
        // The table is rebuilt on every call; any status missing from it is rejected by the next
        // check.
        var validTransitions = new Dictionary<FiscalDayWorkflowStatus, List<FiscalDayWorkflowStatus>>
        {
            [FiscalDayWorkflowStatus.PendingOpen] = [FiscalDayWorkflowStatus.Open, FiscalDayWorkflowStatus.FailedOpen],
            [FiscalDayWorkflowStatus.Open] = [FiscalDayWorkflowStatus.PendingClose, FiscalDayWorkflowStatus.FailedClose],
            [FiscalDayWorkflowStatus.PendingClose] = [FiscalDayWorkflowStatus.Closed, FiscalDayWorkflowStatus.FailedClose],
            [FiscalDayWorkflowStatus.Closed] = [], // Terminal state (no transitions out)
            [FiscalDayWorkflowStatus.FailedOpen] = [FiscalDayWorkflowStatus.PendingOpen, FiscalDayWorkflowStatus.ManualReviewRequired],
            [FiscalDayWorkflowStatus.FailedClose] = [FiscalDayWorkflowStatus.PendingClose, FiscalDayWorkflowStatus.ManualReviewRequired],
            [FiscalDayWorkflowStatus.ManualReviewRequired] = [FiscalDayWorkflowStatus.PendingOpen, FiscalDayWorkflowStatus.PendingClose]
        };

        // Guards against a status value outside the enum, such as an unknown integer loaded from
        // storage.
        if (!validTransitions.ContainsKey(Status))
            return Error.Validation("FiscalDayWorkflow.InvalidCurrentStatus", $"Invalid current status: {Status}");

        if (!validTransitions[Status].Contains(newStatus))
            return Error.Validation("FiscalDayWorkflow.InvalidStatusTransition",
                $"Cannot transition from {Status} to {newStatus}");

        return Result.Success;
    }
}
