namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Canonical per-leg reference format, so the idempotency key for a settlement leg is
/// identical regardless of which path posts the leg.
/// </summary>
public static class SettlementLegReference
{
    /// <summary>
    /// Changing this format breaks duplicate detection against earlier postings. "D" always yields
    /// 36 lowercase hex-and-hyphen characters, so every caller gets the same text for one
    /// settlement, e.g. "{id}:net". Every leg other than Net maps to "fee".
    /// </summary>
    public static string For(Guid settlementId, SettlementLeg leg)
        => $"{settlementId:D}:{(leg == SettlementLeg.Net ? "net" : "fee")}";
}

/// <summary>
/// A single, self-contained GL-leg posting request — one debit/credit pair for one leg
/// of a settlement.
/// </summary>
public sealed record ErpSettlementLegRequest
{
    /// <summary>Which leg this posting represents.</summary>
    public SettlementLeg Leg { get; init; }

    /// <summary>
    /// Caller-supplied idempotency key.
    /// Convention: <c>"{settlementId}:{net|fee}"</c> — i.e. <see cref="SettlementLegReference.For"/>.
    /// </summary>
    public string Reference { get; init; } = string.Empty;

    /// <summary>Amount to post, in the leg's native currency.</summary>
    public decimal Amount { get; init; }

    /// <summary>GL account to debit.</summary>
    public string DebitAccount { get; init; } = string.Empty;

    /// <summary>GL account to credit.</summary>
    public string CreditAccount { get; init; } = string.Empty;

    /// <summary>Revenue income account key.</summary>
    public string IncomeCode { get; init; } = string.Empty;

    /// <summary>Human-readable posting narrative.</summary>
    public string Description { get; init; } = string.Empty;
}
