/*
 * Records for the statement calls: one account's monthly statement with its lines, the paged
 * statements query with its page of summaries, and billing periods. They hold data only. The query
 * pages by account: a caller sends an empty or null AfterAccount for the first page, then copies
 * each answer's NextAfterAccount into the next request's AfterAccount until the answer's cursor
 * comes back null.
 */
namespace Telvonex.SagePastel.Bridge.Contracts.Models;

/// <summary>One customer's statement for one month (and, on a per-currency install, one currency).</summary>
public sealed record StatementResponse
{
    public string AccountNumber { get; init; } = string.Empty;
    public string StatementPeriod { get; init; } = string.Empty;
    public DateTime StatementDate { get; init; }
    public decimal Balance { get; init; }
    /// <summary>
    /// Each line reuses CreateTransactionResponse, so a statement line carries ErpTransactionId,
    /// IsPosted and the other fields of a receipt answer.
    /// </summary>
    public List<CreateTransactionResponse> Transactions { get; init; } = [];
    public string? StatementJsonData { get; init; }
    /// <summary>
    /// TransactionCount and TotalAmount are stored values, and nothing in the record ties them to
    /// Transactions.Count or to the sum of the lines.
    /// </summary>
    public int TransactionCount { get; init; }
    public decimal TotalAmount { get; init; }
    public DateTime? ErpDueDate { get; init; }
    public string? CurrencyCode { get; init; }
    public int? ErpPeriod { get; init; }
}

/// <summary>One page of the statements listing: the filter, the page size and the cursor.</summary>
public sealed record StatementsQueryRequest
{
    /// <summary>
    /// PageSize, PeriodYear and PeriodMonth default to 0 when unset, and the record supplies no
    /// minimum or fallback.
    /// </summary>
    public int PageSize { get; init; }
    /// <summary>Accounts after this one (ordinal order); null or empty for the first page.</summary>
    public string? AfterAccount { get; init; }
    public string? Currency { get; init; }
    /// <summary>
    /// AccountNumber, AccountNumbers and the StartAccountNumber/EndAccountNumber range are separate
    /// optional filters, and the record states no precedence between them.
    /// </summary>
    public string? AccountNumber { get; init; }
    public List<string>? AccountNumbers { get; init; }
    public string? StartAccountNumber { get; init; }
    public string? EndAccountNumber { get; init; }
    public int PeriodYear { get; init; }
    public int PeriodMonth { get; init; }
    public DateTimeOffset? StartDate { get; init; }
    public DateTimeOffset? EndDate { get; init; }
    public int? MaxResults { get; init; }
    public decimal? MinimumBalance { get; init; }
    public bool RequireTransactionActivity { get; init; }
    /// <summary>
    /// IncludeZeroBalance and ExcludeZeroBalance are independent flags that both default to false.
    /// </summary>
    public bool IncludeZeroBalance { get; init; }
    public bool ExcludeZeroBalance { get; init; }
    public string? Language { get; init; }
    public bool IgnorePrintFlag { get; init; }
    public DateTime? DueDate { get; init; }
}

public sealed record StatementsResponse
{
    public List<StatementSummary> Statements { get; init; } = [];
    /// <summary>The cursor for the next page; null when this page is the last.</summary>
    public string? NextAfterAccount { get; init; }
    public int TotalCount { get; init; }
    public decimal TotalAmount { get; init; }
    public DateTime PeriodStart { get; init; }
    public DateTime PeriodEnd { get; init; }
    public DateTime GeneratedAt { get; init; }
}

public sealed record StatementSummary
{
    public string AccountNumber { get; init; } = string.Empty;
    public string CustomerName { get; init; } = string.Empty;
    public DateTime StatementDate { get; init; }
    public decimal TotalAmount { get; init; }
    public decimal CurrentBalance { get; init; }
    public decimal ArrearsBalance { get; init; }
    public int TransactionCount { get; init; }
    public string? StatementJsonData { get; init; }
    public DateTime? ErpDueDate { get; init; }
    public string? CurrencyCode { get; init; }
    public int? ErpPeriod { get; init; }
}

public sealed record BillingPeriod
{
    /// <summary>yyyyMM.</summary>
    public string Period { get; init; } = string.Empty;
    public string? Description { get; init; }
    public DateTime? StartDate { get; init; }
    public DateTime? EndDate { get; init; }
    public DateTime? DueDate { get; init; }
    public DateTime? BillDate { get; init; }
    public string? CycleCode { get; init; }
    public string? MessageEnglish { get; init; }
    public string? MessageAfrikaans { get; init; }
    /// <summary>
    /// Year and Month sit beside the yyyyMM Period string without being derived from it. For Period
    /// "202403", a consistent record carries Year 2024 and Month 3.
    /// </summary>
    public int Year { get; init; }
    public int Month { get; init; }
}
