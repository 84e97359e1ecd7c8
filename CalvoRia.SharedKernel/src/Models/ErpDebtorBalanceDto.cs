namespace CalvoRia.SharedKernel.Models;

/// <summary>ERP-agnostic DTO representing one debtor account balance returned by the ERI adapter.</summary>
public record ErpDebtorBalanceDto
{
    /// <summary>ERP debtor account number.</summary>
    public string AccountNumber { get; init; } = string.Empty;

    /// <summary>Human-readable customer / account name from the ERP record.</summary>
    public string? CustomerName { get; init; }

    /// <summary>Outstanding balance in <see cref="CurrencyCode"/>.
    /// Positive = customer owes; zero = fully settled; negative = credit balance.</summary>
    public decimal Balance { get; init; }

    /// <summary>ISO 4217 currency code of the balance as stored in the ERP.</summary>
    public string CurrencyCode { get; init; }

    /// <summary>ERP-assigned customer cross-reference, matched to a provider's
    /// SettlementConfiguration.ErpCode during balance sync.</summary>
    public string? CustomerReference { get; init; }

    /// <summary>Opaque ERP cursor for resuming across pages; null once the range is exhausted.</summary>
    public string? ResumeFrom { get; init; }
}

/// <summary>
/// Filter applied when the ERI agent fetches debtor balances.
/// Maps directly to the ERI agent's inclusion flags — no ERP SDK types cross this boundary.
/// </summary>
public record ErpDebtorBalanceFilterDto
{
    /// <summary>Include accounts with a zero balance (defaults to true to match ERI agent behaviour).</summary>
    public bool IncludeZeroBalance { get; init; } = true;

    /// <summary>Include accounts with a negative (credit) balance (defaults to true).</summary>
    public bool IncludeCredit { get; init; } = true;

    /// <summary>Optional account range filter — first account number to include.</summary>
    public string? StartAccount { get; init; }

    /// <summary>Optional account range filter — last account number to include.</summary>
    public string? EndAccount { get; init; }
}
