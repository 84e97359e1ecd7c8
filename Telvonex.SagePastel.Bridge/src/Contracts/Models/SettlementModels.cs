namespace Telvonex.SagePastel.Bridge.Contracts.Models;

/// <summary>A processor settlement booked as one GL journal, one leg per line.</summary>
public sealed record SettlementJournalRequest
{
    public string SettlementId { get; init; } = string.Empty;
    public string Currency { get; init; } = string.Empty;
    public DateTime TransactionDate { get; init; }
    public string TransferReference { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public List<SettlementJournalLeg> Legs { get; init; } = [];
}

public sealed record SettlementJournalLeg
{
    /// <summary>Our own reference; the bridge books each reference at most once per company database.</summary>
    public string Reference { get; init; } = string.Empty;
    public string DebitGlAccount { get; init; } = string.Empty;
    public string CreditGlAccount { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public string? Description { get; init; }
}

public sealed record SettlementJournalResponse
{
    public List<SettlementJournalLegResult> Legs { get; init; } = [];
    public string CompanyDatabase { get; init; } = string.Empty;
}

public sealed record SettlementJournalLegResult
{
    public string Reference { get; init; } = string.Empty;
    public bool AlreadyPosted { get; init; }
    public string? GlTransactionId { get; init; }
}
