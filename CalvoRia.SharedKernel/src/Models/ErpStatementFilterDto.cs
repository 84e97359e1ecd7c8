/*
 * Holds init-only criteria for supplier statement queries; the record has no logic, so its
 * consumers decide how fields combine.
 */
namespace CalvoRia.SharedKernel.Models;

/// <summary>Filter for supplier statement queries against the upstream ERP.</summary>
public record ErpStatementFilterDto
{
    public string? AccountNumber { get; init; }
    public List<string>? AccountNumbers { get; init; }
    /// <summary>
    /// Unlike the other nullable strings, this and EndAccountNumber default to empty rather than
    /// null, so a null-only check treats them as supplied.
    /// </summary>
    public string? StartAccountNumber { get; init; } = string.Empty;
    public string? EndAccountNumber { get; init; } = string.Empty;
    public int PeriodYear { get; init; }
    public int PeriodMonth { get; init; }
    public DateTimeOffset? StartDate { get; init; }
    public DateTimeOffset? EndDate { get; init; }
    public int? MaxResults { get; init; }
    public decimal? MinimumBalance { get; init; }
    public bool RequireTransactionActivity { get; init; }
    public bool IncludeZeroBalance { get; init; }
    /// <summary>
    /// Independent of IncludeZeroBalance; both default to false and both may be true.
    /// </summary>
    public bool ExcludeZeroBalance { get; init; }
    public string? Language { get; init; }
    public bool IgnorePrintFlag { get; init; }
    public DateTime? DueDate { get; init; }
    public string? Currency { get; init; }
}
