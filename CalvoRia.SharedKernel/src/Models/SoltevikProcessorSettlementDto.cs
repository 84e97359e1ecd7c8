/*
 * Carries one settlement from a payment processor as an immutable record. It holds the processor's
 * identity, the settlement and reconciliation dates with a time zone, the transfer and masked
 * credited account, and gross, fee and net amounts in one currency.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvoRia.SharedKernel.Models;

public sealed record SoltevikProcessorSettlementDto
{
    public Guid Id { get; init; }
    public Guid PaymentProcessorId { get; init; }
    /// <summary>
    /// String members default to empty rather than null, so a record built without them still holds
    /// non-null text.
    /// </summary>
    public string PaymentProcessorName { get; init; } = string.Empty;
    public string PaymentProcessorCode { get; init; } = string.Empty;
    public DateOnly SettlementDate { get; init; }
    public DateOnly ReconDate { get; init; }
    public string TimeZone { get; init; } = string.Empty;
    public string TransferReference { get; init; } = string.Empty;
    public string CreditedAccountMasked { get; init; } = string.Empty;
    public bool CreditedAccountRecognised { get; init; }
    public string Currency { get; init; } = string.Empty;
    public decimal GrossAmount { get; init; }
    public decimal FeeAmount { get; init; }
    public decimal NetAmount { get; init; }
    public bool IsBalanced { get; init; }
    public DateTime SubmittedAt { get; init; }
    public int LineCount { get; init; }
}
