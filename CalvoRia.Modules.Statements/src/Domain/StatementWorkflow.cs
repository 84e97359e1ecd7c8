using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Extensions;
using ErrorOr;
using System.ComponentModel.DataAnnotations.Schema;

namespace CalvoRia.Modules.Statements.Domain;

/// <summary>
/// Tracks the complete workflow state of a statement from generation through distribution.
/// Uses the State Pattern to enforce valid status transitions.
/// </summary>
public class StatementWorkflow : AuditableEntity
{
    /// <summary>Optimistic concurrency token: incremented on every state change to prevent race conditions.</summary>
    public int ConcurrencyToken { get; private set; }

    /// <summary>The year of the statement period (e.g., 2024)</summary>
    public int PeriodYear { get; private set; }

    /// <summary>The month of the statement period (1-12)</summary>
    public int PeriodMonth { get; private set; }

    /// <summary>Account Number</summary>
    public string AccountNumber { get; private set; } = string.Empty;

    /// <summary>The version of the statement (1 is the initial)</summary>
    public int Version { get; private set; } = 1;

    /// <summary>Current workflow status</summary>
    public StatementWorkflowStatus Status { get; private set; }

    /// <summary>Number of retry attempts made (reset on success)</summary>
    public int RetryCount { get; private set; }

    /// <summary>Error message from the last failure</summary>
    public string? LastErrorMessage { get; private set; }

    /// <summary>UTC milliseconds when the last attempt was made (generation or distribution)</summary>
    public long LastAttemptedAtTimestamp { get; private set; }
    /// <summary>
    /// Stored as Unix milliseconds; this wrapper is not mapped, so queries must filter on
    /// LastAttemptedAtTimestamp rather than this property.
    /// </summary>
    [NotMapped]
    public DateTimeOffset LastAttemptedAt
    {
        // Round-trips through milliseconds, so any sub-millisecond precision of the assigned value
        // is dropped.
        get => LastAttemptedAtTimestamp.FromUnixTimeMilliseconds();
        private set => LastAttemptedAtTimestamp = value.ToUnixTimeMilliseconds();
    }

    /// <summary>Generated statement JSON snapshot</summary>
    public string? GeneratedStatementJson { get; private set; }

    /// <summary>SolteVik confirmation ID for uploaded statements</summary>
    public string? SoltevikUploadConfirmationId { get; private set; }

    // === Denormalized fields from the account's billing document ===
    // Populated when the account is generated. Stored here for query performance
    // (e.g., listing statements by due date without joining StatementDocuments).

    /// <summary>
    /// The currency the monetary amounts and distributions within this workflow are denominated in.
    ///
    /// Once this field is set it is never changed (`AssignCurrencyCode`); a different currency for the
    /// same account is a different workflow. See `docs/DEFERRED_DECISIONS.md#org-currency-governance`.
    /// </summary>
    public string? CurrencyCode { get; private set; }

    /// <summary>
    /// These are overwritten wholesale by PopulateDenormalizedFields; nothing here validates the
    /// amounts, so negative balances are stored as given.
    /// </summary>
    public string? CustomerName { get; private set; }
    public decimal OutstandingBalance { get; private set; }
    public decimal CurrentCharges { get; private set; }
    public long? DueDateTimestamp { get; private set; }
    /// <summary>
    /// Not mapped; due-date queries must use DueDateTimestamp, which stays null when no due date
    /// was supplied.
    /// </summary>
    [NotMapped]
    public DateTimeOffset? DueDate
    {
        get => DueDateTimestamp?.FromUnixTimeMilliseconds();
        private set => DueDateTimestamp = value?.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Valid status transitions (Finite State Machine).
    /// Prevents illegal state jumps such as Failed_Generation → Completed.
    /// If the current status is not a key, no transitions are permitted.
    /// </summary>
    private static readonly Dictionary<StatementWorkflowStatus, List<StatementWorkflowStatus>> ValidTransitions = new()
    {
        [StatementWorkflowStatus.PendingGeneration] =
        [
            StatementWorkflowStatus.Generated_ReadyForDistribution,
            StatementWorkflowStatus.Failed_Generation
        ],
        [StatementWorkflowStatus.Generated_ReadyForDistribution] =
        [
            StatementWorkflowStatus.Distributing,
            StatementWorkflowStatus.Failed_Distribution
        ],
        [StatementWorkflowStatus.Distributing] =
        [
            StatementWorkflowStatus.Completed,
            StatementWorkflowStatus.PartiallyCompleted,
            StatementWorkflowStatus.Failed_Distribution,
            StatementWorkflowStatus.Skipped_NotApplicable,
            StatementWorkflowStatus.Generated_ReadyForDistribution, // Human requeue / voluntary defer
            StatementWorkflowStatus.PendingGeneration              // Backward-compatible transition if channel is temporarily busy
        ],
        // Terminal states — no further transitions allowed
        [StatementWorkflowStatus.Completed] = [],
        [StatementWorkflowStatus.Skipped_NotApplicable] = [],
        [StatementWorkflowStatus.PartiallyCompleted] =
        [
            StatementWorkflowStatus.Distributing
        ],
        [StatementWorkflowStatus.Failed_Generation] =
        [
            StatementWorkflowStatus.PendingGeneration,
            StatementWorkflowStatus.ManualReviewRequired
        ],
        [StatementWorkflowStatus.Failed_Distribution] =
        [
            StatementWorkflowStatus.Distributing,
            StatementWorkflowStatus.ManualReviewRequired,
            StatementWorkflowStatus.Generated_ReadyForDistribution,
            StatementWorkflowStatus.PendingGeneration
        ],
        [StatementWorkflowStatus.ManualReviewRequired] =
        [
            StatementWorkflowStatus.PendingGeneration,
            StatementWorkflowStatus.Generated_ReadyForDistribution
        ]
    };

    /// <summary>
    /// A workflow left in <see cref="StatementWorkflowStatus.Distributing"/> for longer than this is
    /// treated as abandoned by an operator retry: the process that claimed it almost certainly crashed.
    /// </summary>
    public static readonly TimeSpan StuckDistributingAfter = TimeSpan.FromHours(1);

    // EF Core constructor
    public StatementWorkflow() { }

    /// <summary>
    /// Creates a new statement workflow from generation request.
    /// </summary>
    public static ErrorOr<StatementWorkflow> Create(
        int periodYear,
        int periodMonth,
        string accountNumber,
        int version = 1,
        string? currencyCode = null)
    {
        // Range guard on the year; 2000 and 2100 are both accepted.
        if (periodYear < 2000 || periodYear > 2100)
            return Error.Validation("StatementWorkflow.InvalidYear", $"Period year {periodYear} is invalid");

        if (periodMonth < 1 || periodMonth > 12)
            return Error.Validation("StatementWorkflow.InvalidMonth", $"Period month {periodMonth} is invalid");

        // Whitespace-only account numbers are rejected along with null and empty ones.
        if (string.IsNullOrWhiteSpace(accountNumber))
            return Error.Validation("StatementWorkflow.InvalidAccountNumber", "Account number cannot be empty");

        // Version is taken as passed without a range check. A blank currency is normalised to null
        // so that AssignCurrencyCode can still set it later.
        var workflow = new StatementWorkflow
        {
            PeriodYear = periodYear,
            PeriodMonth = periodMonth,
            AccountNumber = accountNumber,
            Version = version,
            CurrencyCode = string.IsNullOrWhiteSpace(currencyCode) ? null : currencyCode,
            Status = StatementWorkflowStatus.PendingGeneration,
            RetryCount = 0,
            LastAttemptedAt = DateTimeOffset.UtcNow
        };
        // CreatedBy is Guid.Empty because a factory-created workflow has no acting user.
        workflow.Created = DateTimeOffset.UtcNow;
        workflow.CreatedBy = Guid.Empty;
        return workflow;
    }

    /// <summary>
    /// Marks statement generation as successful.
    /// </summary>
    public ErrorOr<Success> MarkGenerated(string statementJson)
    {
        // Validated before the transition check, so an empty payload fails even from a status that
        // could not transition anyway.
        if (string.IsNullOrWhiteSpace(statementJson))
            return Error.Validation("StatementWorkflow.InvalidStatementJson", "Statement JSON cannot be empty");

        var transition = ValidateStatusTransition(StatementWorkflowStatus.Generated_ReadyForDistribution);
        if (transition.IsError)
            return transition.Errors;

        // Fields change only after the transition is accepted; a rejected call leaves the entity
        // and its ConcurrencyToken untouched.
        GeneratedStatementJson = statementJson;
        Status = StatementWorkflowStatus.Generated_ReadyForDistribution;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        LastErrorMessage = null;
        // Only generation success resets the job retry budget; distribution success leaves
        // RetryCount as it was.
        RetryCount = 0; // Reset retries on success
        ConcurrencyToken++; // Increment on state change

        return Result.Success;
    }

    /// <summary>
    /// Marks the workflow as distributing.
    /// </summary>
    public ErrorOr<Success> MarkDistributing()
    {
        // Allowed from Generated_ReadyForDistribution, PartiallyCompleted and Failed_Distribution,
        // so partial runs can be re-sent.
        var transition = ValidateStatusTransition(StatementWorkflowStatus.Distributing);
        if (transition.IsError)
            return transition.Errors;

        Status = StatementWorkflowStatus.Distributing;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        LastErrorMessage = null;
        ConcurrencyToken++; // Increment on state change

        return Result.Success;
    }

    /// <summary>
    /// Marks statement distribution as completed by uploading to SolteVik.
    /// Records the SolteVik confirmation ID and marks the statement as Completed.
    /// </summary>
    public ErrorOr<Success> MarkUploadedToSoltevik(string confirmationId)
    {
        if (string.IsNullOrWhiteSpace(confirmationId))
            return Error.Validation("StatementWorkflow.InvalidConfirmationId", "Confirmation ID cannot be empty");

        var transition = ValidateStatusTransition(StatementWorkflowStatus.Completed);
        if (transition.IsError)
            return transition.Errors;

        // The confirmation ID is written only when the move to Completed is allowed, which means
        // only from Distributing.
        SoltevikUploadConfirmationId = confirmationId;
        Status = StatementWorkflowStatus.Completed;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        LastErrorMessage = null;
        ConcurrencyToken++; // Increment on state change

        return Result.Success;
    }

    /// <summary>
    /// Marks workflow as fully completed (non-SolteVik path).
    /// </summary>
    public ErrorOr<Success> MarkCompleted()
    {
        var transition = ValidateStatusTransition(StatementWorkflowStatus.Completed);
        if (transition.IsError)
            return transition.Errors;

        Status = StatementWorkflowStatus.Completed;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        LastErrorMessage = null;
        ConcurrencyToken++; // Increment on state change

        return Result.Success;
    }

    /// <summary>
    /// Marks statement as partially completed (some channels failed).
    /// </summary>
    public ErrorOr<Success> MarkPartiallyCompleted(string errorSummary)
    {
        if (string.IsNullOrWhiteSpace(errorSummary))
            return Error.Validation("StatementWorkflow.InvalidErrorSummary", "Error summary cannot be empty for partial completion");

        var transition = ValidateStatusTransition(StatementWorkflowStatus.PartiallyCompleted);
        if (transition.IsError)
            return transition.Errors;

        Status = StatementWorkflowStatus.PartiallyCompleted;
        // The summary is kept in LastErrorMessage even though this is a success-side state.
        LastErrorMessage = errorSummary;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        ConcurrencyToken++; // Increment on state change

        return Result.Success;
    }

    /// <summary>
    /// Marks statement as requeued for later attempt (e.g. provider is busy/down).
    /// Transitions back to Generated_ReadyForDistribution so the next run can pick it up.
    /// </summary>
    public ErrorOr<Success> MarkRequeuedForLaterAttempt(string deferReason)
    {
        if (string.IsNullOrWhiteSpace(deferReason))
            return Error.Validation("StatementWorkflow.InvalidDeferReason", "Defer reason cannot be empty");

        // Only Distributing may move back to Generated_ReadyForDistribution through this method;
        // the snapshot is kept so the next run can distribute it without regenerating.
        var transition = ValidateStatusTransition(StatementWorkflowStatus.Generated_ReadyForDistribution);
        if (transition.IsError)
            return transition.Errors;

        Status = StatementWorkflowStatus.Generated_ReadyForDistribution;
        LastErrorMessage = deferReason;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Marks statement as skipped (no applicable channels / not eligible).
    /// </summary>
    public ErrorOr<Success> MarkSkipped(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            return Error.Validation("StatementWorkflow.InvalidSkipReason", "Skip reason cannot be empty");

        var transition = ValidateStatusTransition(StatementWorkflowStatus.Skipped_NotApplicable);
        if (transition.IsError)
            return transition.Errors;

        Status = StatementWorkflowStatus.Skipped_NotApplicable;
        LastErrorMessage = reason;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Marks statement as failed with specific error type.
    /// </summary>
    public ErrorOr<Success> MarkFailed(
        StatementWorkflowStatus failedStatus,
        string errorMessage)
    {
        if (string.IsNullOrWhiteSpace(errorMessage))
            return Error.Validation("StatementWorkflow.InvalidErrorMessage", "Error message cannot be empty");

        // Unlike the other Mark methods this skips the transition table, so a failure status can
        // be set from any current status, including Completed.
        if (!IsFailureStatus(failedStatus))
            return Error.Validation(
                "StatementWorkflow.InvalidFailureStatus",
                $"{failedStatus} is not a valid failure status");

        Status = failedStatus;
        LastErrorMessage = errorMessage;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        ConcurrencyToken++; // Increment on state change

        return Result.Success;
    }

    /// <summary>
    /// Records an additional error (without changing status).
    /// Useful for partial failures.
    /// </summary>
    public void RecordError(string errorMessage)
    {
        // Does not touch Status and accepts any message, including null, but still bumps the
        // concurrency token.
        LastErrorMessage = errorMessage;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        ConcurrencyToken++; // Increment on state change
    }

    /// <summary>
    /// Increments retry count and updates last attempt timestamp.
    /// </summary>
    public void IncrementRetry()
    {
        RetryCount++;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        ConcurrencyToken++; // Increment on state change
    }

    /// <summary>
    /// Determines if workflow can be retried based on retry policy.
    /// </summary>
    public bool CanRetry(int maxRetries)
    {
        // A workflow already in a Failed_* status is never retryable by the job, whatever its
        // count; operator Retry is the way back from there.
        return RetryCount < maxRetries &&
               Status != StatementWorkflowStatus.Completed &&
               !IsFailureStatus(Status);
    }

    /// <summary>
    /// Gets human-readable period description (e.g., "2024-01").
    /// </summary>
    public string GetPeriodDescription()
    {
        // Month is zero-padded, e.g. year 2024 and month 3 give "2024-03".
        return $"{PeriodYear}-{PeriodMonth:D2}";
    }

    /// <summary>
    /// Populates denormalized fields from the account's billing document.
    /// Called during generation completion so the fields are available for queries and history display.
    /// </summary>
    public void PopulateDenormalizedFields(
        string? customerName,
        decimal outstandingBalance,
        decimal currentCharges,
        DateTimeOffset? dueDate)
    {
        CustomerName = customerName;
        OutstandingBalance = outstandingBalance;
        CurrentCharges = currentCharges;
        DueDate = dueDate;
    }

    /// <summary>
    /// Records the currency the account's own billing document is denominated in — the currency this
    /// workflow's monetary amounts and distributions will be presented in. Idempotent once set.
    ///
    /// Returns an error rather than overwriting when a *different* currency is presented for an account
    /// that already has one (see `docs/DEFERRED_DECISIONS.md#org-currency-governance`).
    /// </summary>
    public ErrorOr<Success> AssignCurrencyCode(string? currencyCode)
    {
        // A blank input never clears or changes an existing currency.
        if (string.IsNullOrWhiteSpace(currencyCode))
            return Result.Success;

        if (string.IsNullOrWhiteSpace(CurrencyCode))
        {
            CurrencyCode = currencyCode;
            return Result.Success;
        }

        // Comparison ignores case, so "usd" against a stored "USD" succeeds and keeps the stored
        // casing.
        if (!string.Equals(CurrencyCode, currencyCode, StringComparison.OrdinalIgnoreCase))
        {
            return Error.Validation(
                "StatementWorkflow.CurrencyCodeIsImmutable",
                $"Workflow {PeriodYear}-{PeriodMonth:D2} account {AccountNumber} version {Version} is " +
                $"denominated in {CurrencyCode}; it cannot be changed to {currencyCode}. A statement in " +
                $"another currency is a different workflow, not an edit to this one.");
        }

        return Result.Success;
    }

    /// <summary>
    /// Marks a failed workflow for manual review when max retries are exhausted.
    /// Only allowed from a Failed_* status.
    /// </summary>
    public ErrorOr<Success> MarkForManualReview(string reason)
    {
        // Bypasses the transition table and admits Failed_* statuses only; ManualReviewRequired
        // itself is not a failure status, so calling this twice fails.
        if (!IsFailureStatus(Status))
            return Error.Validation(
                "StatementWorkflow.InvalidStatusForManualReview",
                $"Cannot mark workflow for manual review from status {Status}. Only Failed_* statuses are allowed.");

        Status = StatementWorkflowStatus.ManualReviewRequired;
        LastErrorMessage = reason;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// Resets the workflow to PendingGeneration status for a fresh generation attempt.
    /// Used when a source document is updated and the statement needs to be regenerated.
    /// Clears any generated snapshot since the source account data has changed.
    ///
    /// Allowed only for workflows that have not yet reached the point of sending.
    /// Distributing, Completed and terminal failure workflows are excluded.
    /// </summary>
    public ErrorOr<Success> ResetForRegeneration()
    {
        // Relies on enum order: PendingGeneration (1) and Generated_ReadyForDistribution (2) are
        // below Distributing (3). Inserting a new status with a lower value would make it
        // resettable too.
        var canResetForRegeneration = Status < StatementWorkflowStatus.Distributing ||
            Status == StatementWorkflowStatus.Failed_Generation;

        if (!canResetForRegeneration)
            return Error.Validation(
                "StatementWorkflow.CannotResetForRegeneration",
                $"Cannot reset for re-generation from status {Status}. Only undistributed (before Distributing) or Failed_Generation workflows can be reset.");

        GeneratedStatementJson = null;
        Status = StatementWorkflowStatus.PendingGeneration;
        RetryCount = 0;
        LastErrorMessage = null;
        LastAttemptedAt = DateTimeOffset.UtcNow;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// True when the workflow sits in a status an Operator may deliberately re-queue: a terminal failure, a
    /// request held for manual review, or a distribution whose claim has gone stale.
    /// </summary>
    public bool IsRetryableByOperator(DateTimeOffset now)
        => Status switch
        {
            StatementWorkflowStatus.Failed_Generation
                or StatementWorkflowStatus.Failed_Distribution
                or StatementWorkflowStatus.ManualReviewRequired => true,

            StatementWorkflowStatus.Distributing => IsStuckDistributing(now),

            _ => false
        };

    /// <summary>
    /// Inclusive at the boundary: with LastAttemptedAt at 10:00, a check at 11:00 exactly already
    /// counts as stuck.
    /// </summary>
    public bool IsStuckDistributing(DateTimeOffset now)
        => Status == StatementWorkflowStatus.Distributing
            && now - LastAttemptedAt >= StuckDistributingAfter;

    /// <summary>
    /// Operator retry: re-queue a failed, manual-review or stuck-distributing statement.
    ///
    /// Distinct from <see cref="IncrementRetry"/>, which is the background job counting its own attempts — a user presses Retry
    /// far more often than the job re-runs failures, so the two must not share a budget. This also uses the
    /// domain transition table instead of an unconditional status assignment: a completed statement cannot be re-queued.
    ///
    /// A statement whose snapshot survived resumes at distribution unless it failed at generation;
    /// otherwise it regenerates.
    /// Returns a validation error for non-retryable workflow state.
    /// </summary>
    public ErrorOr<Success> Retry(DateTimeOffset? now = null)
    {
        // Callers can pass now so the stuck check and the stored timestamp use the same instant.
        var current = now ?? DateTimeOffset.UtcNow;

        if (!IsRetryableByOperator(current))
        {
            return Status == StatementWorkflowStatus.Distributing
                ? Error.Validation(
                    "StatementWorkflow.StillDistributing",
                    $"This statement started sending at {LastAttemptedAt:u}. Retry is allowed once it has been distributing for {StuckDistributingAfter.TotalMinutes:0} minutes.")
                : Error.Validation(
                    "StatementWorkflow.InvalidStatusForRetry",
                    $"Cannot retry from status {Status}. Only failed, manual-review or stuck workflows can be retried.");
        }

        // A snapshot left over from a Failed_Generation run is not trusted, so that case always
        // regenerates.
        var resumeDistribution = !string.IsNullOrEmpty(GeneratedStatementJson)
            && Status != StatementWorkflowStatus.Failed_Generation;

        var nextStatus = resumeDistribution
            ? StatementWorkflowStatus.Generated_ReadyForDistribution
            : StatementWorkflowStatus.PendingGeneration;

        // Also blocks paths the table lacks, e.g. stuck Distributing with no snapshot may go to
        // PendingGeneration, but ManualReviewRequired holds both targets.
        var transition = ValidateStatusTransition(nextStatus);
        if (transition.IsError)
            return transition.Errors;

        // Cleared only after the transition passes, so a rejected retry keeps the snapshot.
        if (!resumeDistribution)
            GeneratedStatementJson = null;

        Status = nextStatus;
        RetryCount = 0;
        LastErrorMessage = null;
        LastAttemptedAt = current;
        ConcurrencyToken++;

        return Result.Success;
    }

    /// <summary>
    /// True for the Failed_* statuses.
    /// </summary>
    private static bool IsFailureStatus(StatementWorkflowStatus status)
    {
        return status is StatementWorkflowStatus.Failed_Generation
            or StatementWorkflowStatus.Failed_Distribution;
    }

    /// <summary>
    /// Validates status transitions using the Finite State Machine (ValidTransitions dictionary).
    /// </summary>
    private ErrorOr<Success> ValidateStatusTransition(StatementWorkflowStatus newStatus)
    {
        // A status missing from the table is reported as invalid rather than as "no transitions".
        var currentAllowed = ValidTransitions.TryGetValue(Status, out var allowedStatuses);

        if (!currentAllowed)
            return Error.Validation("StatementWorkflow.InvalidCurrentStatus", $"Invalid current status: {Status}");

        if (!allowedStatuses!.Contains(newStatus))
            return Error.Validation(
                "StatementWorkflow.InvalidStatusTransition",
                $"Cannot transition from {Status} to {newStatus}");

        return Result.Success;
    }
}
