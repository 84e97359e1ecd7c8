namespace CalvoRia.SharedKernel.Models;

/// <summary>Request to post the paired billing + settlement vouchers for a single transfer.</summary>
public sealed record ErpSettlementPostingRequest
{
    public Guid SettlementId { get; init; }
    public DateOnly SettlementDate { get; init; }
    public string Currency { get; init; } = string.Empty;
    public string TransferReference { get; init; } = string.Empty;
    public string ProcessorName { get; init; } = string.Empty;

    /// <summary>Ordered list of account movements.</summary>
    public IReadOnlyList<ErpSettlementLegRequest> Legs { get; init; } = Array.Empty<ErpSettlementLegRequest>();
}

/// <summary>Outcome for one leg inside a settlement posting batch.</summary>
public sealed record ErpSettlementLegResult
{
    /// <summary>
    /// Left unset, Leg holds the default value of SettlementLeg.
    /// </summary>
    public SettlementLeg Leg { get; init; }
    public string Reference { get; init; } = string.Empty;
    public string ErpReference { get; init; } = string.Empty;
    public bool AlreadyExisted { get; init; }
}

/// <summary>Leg metadata used to look up a settlement leg.</summary>
public sealed record ErpSettlementLegLookup
{
    public SettlementLeg Leg { get; init; }
    public string Reference { get; init; } = string.Empty;
    public string Currency { get; init; } = string.Empty;
}
