namespace CalvoRia.Modules.Payments.Models;

/// <summary>
/// Data transfer object for ERP statements query result.
/// </summary>
public record ErpStatementsResultDto(
    List<ErpStatementResultDto> Statements,
    int TotalCount,
    DateTimeOffset GeneratedDate
)
{
    /// <summary>
    /// Gets or sets whether there are more records available (for pagination).
    /// </summary>
    public bool HasMore { get; init; }

    /// <summary>
    /// Gets or sets summary statistics about the returned statements.
    /// </summary>
    public ErpStatementsSummaryDto? Summary { get; init; }
}

/// <summary>
/// Data transfer object for summary statistics of ERP statements.
/// </summary>
public record ErpStatementsSummaryDto
{
    /// <summary>
    /// Gets or sets total outstanding balance across all returned statements.
    /// </summary>
    public decimal TotalOutstandingBalance { get; init; }

    /// <summary>
    /// Gets or sets total current charges across all returned statements.
    /// </summary>
    public decimal TotalCurrentCharges { get; init; }

    /// <summary>
    /// Gets or sets number of accounts with outstanding balances.
    /// </summary>
    public int AccountsWithArrears { get; init; }

    /// <summary>
    /// Gets or sets breakdown by customer type.
    /// </summary>
    public Dictionary<string, int>? AccountsByCustomerType { get; init; }
}
