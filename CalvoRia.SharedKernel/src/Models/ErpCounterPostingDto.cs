namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// The ERP provider's upstream counter-posting request. <c>Kind</c> names the kind of posting
/// (defaulting to <c>Receipt</c>). <c>ServiceCode</c> is set for service-attributed postings.
/// <c>Allocations</c> carries explicit bill allocations; empty means none were given.
/// <c>Location</c> is the collecting location. <c>FiscalisedBy</c>/<c>FiscalReference</c>
/// carry the source sale's own tax stamp where one applies.
/// </summary>
public sealed record ErpCounterPostingDto
{
    /// <summary>
    /// Kind falls back to Receipt only when an initializer leaves it unset; any explicit value,
    /// including empty, replaces it.
    /// </summary>
    public string Kind { get; init; } = "Receipt";
    public string Reference { get; init; } = string.Empty;
    public string AccountNumber { get; init; } = string.Empty;
    public string Currency { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public DateTimeOffset Date { get; init; }
    public string Description { get; init; } = string.Empty;
    public string? Provider { get; init; }
    public string? Location { get; init; }
    public string? ServiceCode { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a posting built without allocations enumerates as none given
    /// rather than failing on null.
    /// </summary>
    public IReadOnlyList<ErpCounterAllocationDto> Allocations { get; init; } = Array.Empty<ErpCounterAllocationDto>();
    /// <summary>
    /// Unlike the nullable FiscalReference, this defaults to empty, so callers check it for
    /// emptiness while FiscalReference needs a null check.
    /// </summary>
    public string FiscalisedBy { get; init; } = string.Empty;
    public string? FiscalReference { get; init; }
}

// One explicit amount attributed to a bill within a posting.
public sealed record ErpCounterAllocationDto(string BillId, decimal Amount);

/// <summary>
/// <para>The provider's result of a counter posting.</para>
///
/// <para><c>ErpTransactionId</c> is the ERP's own transaction handle for the posting.
/// <c>AlreadyPosted</c> is <c>true</c> when the line already existed under that reference,
/// so a reprocessed posting can succeed as a no-op rather than fail.</para>
/// </summary>
public sealed record ErpCounterPostingResultDto(string Reference, string ErpTransactionId, bool AlreadyPosted);

/// <summary>
/// A completion record for a counter posting: the reference it settled, the ERP's transaction
/// id, and the amount received with its currency code.
/// </summary>
public sealed record ErpCounterPostingRecordDto(string Reference, string ErpTransactionId, decimal Amount, string Currency);
