/*
 * Models one employee's payslip for one month as a state machine that runs from generation through
 * distribution to completion, with failure and manual-review branches. Each Mark method checks the
 * target status against the ValidTransitions table before it changes state. A disallowed move
 * returns an ErrorOr error and leaves the object unchanged. Every successful state change, retry
 * increment and data purge increments ConcurrencyToken, so the token changes whenever the row's
 * state does. PayslipWorkflowHistory records job events against a workflow id, with optional old
 * and new statuses.
 */
using System.ComponentModel.DataAnnotations.Schema;

using CalvoRia.SharedKernel.Domain;

using CalvoRia.SharedKernel.Extensions;

using ErrorOr;

namespace CalvoRia.Modules.Payslips.Domain;

/// <summary>
/// Workflow status; each worker polls for its own status.
/// </summary>
public enum PayslipWorkflowStatus
{
    /// <summary>
    /// No member has the value 0, so an uninitialised status matches none of these and has no entry
    /// in ValidTransitions.
    /// </summary>
    PendingGeneration = 1, // Worker A / Polling target
    ReadyForDistribution = 2, // Worker B / Polling target

    Completed = 3,
    /// <summary>
    /// The failure and review values are numbered apart from the normal-path values 1 to 3.
    /// </summary>
    Failed_Generation = 10,
    Failed_Distribution = 11,
    ManualReviewRequired = 20
}

/// <summary>
/// Properties have private setters, so state changes go through Create and the Mark, retry and
/// purge methods below.
/// </summary>
public class PayslipWorkflow : AuditableEntity
{
    /// <summary>
    /// Valid workflow state transitions enforced at domain level.
    /// </summary>
    private static readonly Dictionary<PayslipWorkflowStatus, List<PayslipWorkflowStatus>> ValidTransitions = new()
    {
        [PayslipWorkflowStatus.PendingGeneration] = [
            PayslipWorkflowStatus.ReadyForDistribution,
            PayslipWorkflowStatus.Failed_Generation
        ],
        [PayslipWorkflowStatus.ReadyForDistribution] = [
            PayslipWorkflowStatus.Completed,
            PayslipWorkflowStatus.Failed_Distribution
        ],
        [PayslipWorkflowStatus.Completed] = [],
        [PayslipWorkflowStatus.Failed_Generation] = [
            PayslipWorkflowStatus.PendingGeneration,
            PayslipWorkflowStatus.ManualReviewRequired
        ],
        [PayslipWorkflowStatus.Failed_Distribution] = [
            PayslipWorkflowStatus.ReadyForDistribution,
            PayslipWorkflowStatus.ManualReviewRequired
        ],
        [PayslipWorkflowStatus.ManualReviewRequired] = [
            PayslipWorkflowStatus.PendingGeneration,
            PayslipWorkflowStatus.ReadyForDistribution
        ]
    };

    public string EmployeeCode { get; private set; } = string.Empty;

    public string EmployeeName { get; private set; } = string.Empty;

    /// <summary>
    /// Incremented by every state-changing method, so a copy loaded before a change carries a lower
    /// value than the current object.
    /// </summary>
    public int ConcurrencyToken { get; private set; }


    public int PeriodYear { get; private set; }
    public int PeriodMonth { get; private set; }
    /// <summary>
    /// Set by MarkReadyForDistribution and cleared by PurgeData once Completed, so it is null
    /// before generation and after a purge.
    /// </summary>
    public string? PayslipDataJson { get; private set; }
    public PayslipWorkflowStatus Status { get; private set; }

    // Retry telemetry
    public int RetryCount { get; private set; }
    public string? LastErrorMessage { get; private set; }
    /// <summary>
    /// Stored as Unix milliseconds, so 1000 means one second after the epoch; LastAttemptedAt
    /// converts to and from this value and is not mapped to a column.
    /// </summary>
    public long LastAttemptedAtTimestamp { get; private set; }
    [NotMapped]
    public DateTimeOffset LastAttemptedAt { get => DateTimeExtensions.FromUnixTimeMilliseconds(LastAttemptedAtTimestamp); private set => LastAttemptedAtTimestamp = value.ToUnixTimeMilliseconds(); }

    /// <summary>
    /// Year must be 2000 to 2100 inclusive and month 1 to 12, so year 1999 or month 13 returns
    /// InvalidPeriod; EmployeeName is not validated.
    /// </summary>
    public static ErrorOr<PayslipWorkflow> Create(string employeeCode, string employeeName, int periodYear, int periodMonth)
    {
        if (string.IsNullOrWhiteSpace(employeeCode))
            return Error.Validation("PayslipWorkflow.InvalidEmployeeCode", "Employee code is required");

        if (periodYear < 2000 || periodYear > 2100)
            return Error.Validation("PayslipWorkflow.InvalidPeriod", "Period year is out of range");

        if (periodMonth < 1 || periodMonth > 12)
            return Error.Validation("PayslipWorkflow.InvalidPeriod", "Period month must be 1-12");

        // A new workflow starts at PendingGeneration with zero retries and a ConcurrencyToken of
        // 0.
        return new PayslipWorkflow
        {
            EmployeeCode = employeeCode,
            EmployeeName = employeeName,
            PeriodYear = periodYear,
            PeriodMonth = periodMonth,
            Status = PayslipWorkflowStatus.PendingGeneration,
            RetryCount = 0,
            LastAttemptedAt = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// Transition state after Worker A completes generation.
    /// </summary>
    public ErrorOr<Success> MarkReadyForDistribution(string payslipDataJson)
    {
        // Checked before the transition, so an empty payload leaves the state untouched.
        if (string.IsNullOrWhiteSpace(payslipDataJson))
            return Error.Validation("PayslipWorkflow.InvalidData", "Payslip data JSON cannot be empty");

        // Per the table, ReadyForDistribution is allowed from PendingGeneration,
        // Failed_Distribution and ManualReviewRequired.
        var validation = ValidateStatusTransition(PayslipWorkflowStatus.ReadyForDistribution);
        if (validation.IsError)
            return validation.Errors;

        PayslipDataJson = payslipDataJson;
        Status = PayslipWorkflowStatus.ReadyForDistribution;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        LastErrorMessage = null;
        // The retry count and last error are reset on entry to distribution, so earlier failures
        // no longer count toward CanRetry.
        RetryCount = 0;

        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Transition state to Completed after Worker B successfully emails payslip.
    /// </summary>
    public ErrorOr<Success> MarkCompleted()
    {
        // Only ReadyForDistribution may move to Completed, and Completed has no outgoing
        // transitions, so a second call returns InvalidTransition.
        var validation = ValidateStatusTransition(PayslipWorkflowStatus.Completed);
        if (validation.IsError)
            return validation.Errors;

        Status = PayslipWorkflowStatus.Completed;
        LastAttemptedAt = DateTimeOffset.UtcNow;

        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Reset status to ReadyForDistribution from Failed_Distribution for continuous retry.
    /// </summary>
    public ErrorOr<Success> MarkReadyForDistributionRetry()
    {
        // Runs the same check as MarkReadyForDistribution but keeps PayslipDataJson, RetryCount
        // and LastErrorMessage, so retries accumulate across attempts.
        var validation = ValidateStatusTransition(PayslipWorkflowStatus.ReadyForDistribution);
        if (validation.IsError)
            return validation.Errors;

        Status = PayslipWorkflowStatus.ReadyForDistribution;
        LastAttemptedAt = DateTimeOffset.UtcNow;

        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Mark workflow as failed with explicit phase designation.
    /// </summary>
    public ErrorOr<Success> MarkFailed(PayslipWorkflowStatus failedStatus, string errorMessage)
    {
        // Non-failure targets such as Completed are rejected before the table check;
        // Failed_Generation is reachable only from PendingGeneration, and Failed_Distribution only
        // from ReadyForDistribution.
        if (!IsFailureStatus(failedStatus))
            return Error.Validation("PayslipWorkflow.InvalidStatus", $"{failedStatus} is not a valid failure status");

        var validation = ValidateStatusTransition(failedStatus);
        if (validation.IsError)
            return validation.Errors;

        Status = failedStatus;
        LastErrorMessage = errorMessage;
        LastAttemptedAt = DateTimeOffset.UtcNow;

        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Changes no status and skips ValidateStatusTransition, but still bumps the token because the
    /// row changed.
    /// </summary>
    public void IncrementRetry()
    {
        RetryCount++;

        ConcurrencyToken++;
    }

    /// <summary>
    /// True while RetryCount is below the limit: with maxRetries 3, counts 0, 1 and 2 allow a retry
    /// and 3 does not, while maxRetries 0 never allows one.
    /// </summary>
    public bool CanRetry(int maxRetries) => RetryCount < maxRetries;

    public ErrorOr<Success> MarkForManualReview(string reason)
    {
        // Reachable only from Failed_Generation or Failed_Distribution, and the reason replaces
        // LastErrorMessage.
        var validation = ValidateStatusTransition(PayslipWorkflowStatus.ManualReviewRequired);
        if (validation.IsError)
            return validation.Errors;

        Status = PayslipWorkflowStatus.ManualReviewRequired;
        LastErrorMessage = reason;
        LastAttemptedAt = DateTimeOffset.UtcNow;

        ConcurrencyToken++;
        return Result.Success;
    }

    /// <summary>
    /// Clear raw salary data after successful distribution for storage compaction.
    /// </summary>
    public ErrorOr<Success> PurgeData()
    {
        if (Status != PayslipWorkflowStatus.Completed)
            return Error.Validation(
                "PayslipWorkflow.PurgeNotAllowed",
                $"Payslip data can only be cleared once the payslip is {PayslipWorkflowStatus.Completed}; it is {Status}");

        // Idempotent no-op: a re-run of a job that already cleared the data
        // must not bump ConcurrencyToken and conflict with in-flight workers.
        if (PayslipDataJson is null)
            return Result.Success;

        // Only the payload is cleared and the status stays Completed, so later calls hit the early
        // return above.
        PayslipDataJson = null;

        ConcurrencyToken++;
        return Result.Success;
    }

    /// <summary>
    /// Determines if a status is a failure status.
    /// </summary>
    private static bool IsFailureStatus(PayslipWorkflowStatus status) => status switch
    {
        PayslipWorkflowStatus.Failed_Generation => true,
        PayslipWorkflowStatus.Failed_Distribution => true,
        _ => false
    };

    /// <summary>
    /// Validates that a state transition is allowed according to the workflow rules.
    /// </summary>
    private ErrorOr<Success> ValidateStatusTransition(PayslipWorkflowStatus newStatus)
    {
        // Every enum member has an entry, so this fails only for a value outside the enum, such as
        // 0.
        if (!ValidTransitions.TryGetValue(Status, out var allowedTransitions))
            return Error.Failure("PayslipWorkflow.InvalidTransition", $"No transitions defined from status {Status}");

        // For example, from Completed the list is empty, so any target returns InvalidTransition.
        if (!allowedTransitions.Contains(newStatus))
            return Error.Validation("PayslipWorkflow.InvalidTransition",
                $"Cannot transition from {Status} to {newStatus}");

        return Result.Success;
    }
}

/// <summary>
/// Log entry for one job event on a workflow, linked by PayslipWorkflowId; OldStatus and NewStatus
/// are nullable and may be left unset.
/// </summary>
public class PayslipWorkflowHistory : BaseEntity
{
    public Guid PayslipWorkflowId { get; set; }
    /// <summary>
    /// Timestamp converts to and from this Unix-millisecond value, and only TimestampMs is mapped.
    /// </summary>
    public long TimestampMs { get; set; }
    [NotMapped]
    public DateTimeOffset Timestamp { get => DateTimeExtensions.FromUnixTimeMilliseconds(TimestampMs); set => TimestampMs = value.ToUnixTimeMilliseconds(); }
    public bool IsError { get; set; }
    public string JobName { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public PayslipWorkflowStatus? OldStatus { get; set; }
    public PayslipWorkflowStatus? NewStatus { get; set; }
}
