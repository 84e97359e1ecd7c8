/*
 * Holds one Soltevik payment's progress. Create starts it at Received with created, modified and
 * last-attempt times set to one shared millisecond, MarkSoltevikUpdated stamps the
 * acknowledgement, and MarkCompleted then moves a Processing workflow to Completed. Every other
 * field, status and retry count included, is a public setter with no checks of its own.
 */
using System.ComponentModel.DataAnnotations.Schema;
using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Extensions;
using ErrorOr;

namespace CalvoRia.Modules.Payments.Domain;

/// <summary>
/// One Soltevik payment's workflow. Times are kept as Unix-millisecond columns (<c>*Timestamp</c>) with
/// <see cref="DateTimeOffset"/> views over them.
/// </summary>
public class PaymentWorkflow : AuditableEntity
{
    public string SoltevikPaymentId { get; set; } = string.Empty;
    public string? OriginalPaymentDataJson { get; set; }
    public string? AccountNumber { get; set; }
    public decimal? Amount { get; set; }
    public string? Currency { get; set; }
    public PaymentWorkflowStatus Status { get; set; }
    public string? ErpTransactionId { get; set; }
    public decimal? ErpBookedAmount { get; set; }
    public string? ErpBookedCurrency { get; set; }
    public decimal? ErpExchangeRate { get; set; }
    public string? QrCodeUrl { get; set; }
    public string? VerificationCode { get; set; }
    public int RetryCount { get; set; }
    public string? LastErrorMessage { get; set; }
    public long LastAttemptedAtTimestamp { get; set; }
    public long? SoltevikUpdatedAtTimestamp { get; set; }
    public Guid? SoltevikReversalRequestId { get; set; }
    public string? ReversalCategory { get; set; }
    public string? ReversalReason { get; set; }
    public long? ReversedAtTimestamp { get; set; }
    public int ConcurrencyToken { get; set; }

    /// <summary>
    /// Not mapped, so only the millisecond column is stored; setting it drops anything finer than a
    /// millisecond.
    /// </summary>
    [NotMapped]
    public DateTimeOffset LastAttemptedAt
    {
        get => LastAttemptedAtTimestamp.FromUnixTimeMilliseconds();
        set => LastAttemptedAtTimestamp = value.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// A read-only view; the column is set through MarkSoltevikUpdated.
    /// </summary>
    [NotMapped]
    public DateTimeOffset? SoltevikUpdatedAt => SoltevikUpdatedAtTimestamp.FromUnixTimeMilliseconds();

    public static PaymentWorkflow Create(
        string soltevikPaymentId,
        string originalPaymentDataJson,
        string? accountNumber,
        decimal amount,
        string? currency)
    {
        // Read once so the three timestamps below are equal.
        var now = DateTimeExtensions.UtcNowMilliseconds();
        return new PaymentWorkflow
        {
            SoltevikPaymentId = soltevikPaymentId,
            OriginalPaymentDataJson = originalPaymentDataJson,
            AccountNumber = accountNumber,
            Amount = amount,
            Currency = currency,
            Status = PaymentWorkflowStatus.Received,
            CreatedTimestamp = now,
            LastModifiedTimestamp = now,
            LastAttemptedAtTimestamp = now
        };
    }

    /// <summary>
    /// Uses the current UTC time in milliseconds; calling it again overwrites the previous stamp.
    /// </summary>
    public void MarkSoltevikUpdated() => SoltevikUpdatedAtTimestamp = DateTimeExtensions.UtcNowMilliseconds();

    /// <summary>Only a fiscalised (Processing) workflow that Soltevik has acknowledged can complete.</summary>
    public ErrorOr<Success> MarkCompleted()
    {
        // Status is checked before the Soltevik stamp: a ReceiptCreated workflow gets
        // InvalidTransition even if stamped, and a Processing one without the stamp gets
        // NotUpdated.
        if (Status != PaymentWorkflowStatus.Processing)
            return Error.Validation("PaymentWorkflow.InvalidTransition", $"Cannot complete a workflow in status {Status}.");
        if (SoltevikUpdatedAtTimestamp is null)
            return Error.Validation("PaymentWorkflow.NotUpdated", "Soltevik has not been updated for this workflow.");

        Status = PaymentWorkflowStatus.Completed;
        // Clears the last error on completion; RetryCount and the Soltevik stamp are left as they
        // are.
        LastErrorMessage = null;
        return Result.Success;
    }
}
