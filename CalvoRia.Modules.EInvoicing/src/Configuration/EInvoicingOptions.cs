namespace CalvoRia.Modules.EInvoicing.Configuration;

/// <summary>Bound to the <c>EInvoicing</c> section.</summary>
public sealed class EInvoicingOptions
{
    /// <summary>Where the API lives. Normally left as it is.</summary>
    public string BaseUrl { get; set; } = "https://api-e-invoicing.example/api";

    /// <summary>Empty until the site is linked.</summary>
    public string ApiToken { get; set; } = string.Empty;

    /// <summary>The tenant the API key was issued for.</summary>
    public string CompanyId { get; set; } = string.Empty;

    public string CompanyName { get; set; } = string.Empty;

    /// <summary>When the link was approved.</summary>
    public string LinkedAtUtc { get; set; } = string.Empty;

    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Only the token decides this. A blank or whitespace token counts as unlinked, and the counter
    /// run refuses to start.
    /// </summary>
    public bool IsLinked => !string.IsNullOrWhiteSpace(ApiToken);

    /// <summary>How each supported ERP names itself on the platform.</summary>
    public Dictionary<string, ProviderOptions> Providers { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Which ERP debtors account each tender type is debited to when a document is posted into the counter's
    /// ERP ledger, keyed by tender type.
    /// </summary>
    public Dictionary<string, string> SundryDebtors { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Maximum stock items or customer accounts sent per request.</summary>
    public int BatchSize { get; set; } = 200;

    /// <summary>Upper bound on standing accounts listed per sync.</summary>
    public int StandingAccountsPerRun { get; set; } = 2000;
}

public sealed class ProviderOptions
{
    /// <summary>The brand name the platform shows next to the site.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>This ERP's own name for the money type.</summary>
    public string MoneyType { get; set; } = string.Empty;
}
