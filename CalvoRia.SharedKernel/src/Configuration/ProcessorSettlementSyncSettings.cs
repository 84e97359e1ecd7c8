namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Options bound from the <c>ProcessorSettlementSync</c> appsettings section:
/// scheduling, fetch limits and per-currency GL mappings.
/// </summary>
public class ProcessorSettlementSyncSettings
{
    /// <summary>
    /// Binding root. Keys built by SoltevikSyncConfigurationKeys.ProcessorSettlementSync share this
    /// prefix.
    /// </summary>
    public const string SectionName = "ProcessorSettlementSync";

    /// <summary>
    /// Resolves the per-currency mapping for a settlement currency code.
    /// Null when none is configured.
    /// </summary>
    public ProcessorSettlementGlMapping? MappingFor(string? currency) =>
        string.IsNullOrWhiteSpace(currency)
            ? null
            : Mappings.FirstOrDefault(kvp =>
                    string.Equals(kvp.Key.Trim(), currency.Trim(), StringComparison.OrdinalIgnoreCase))
                .Value;

    /// <summary>
    /// Off by default, unlike SyncStatusPushSettings.Enabled, so the sync runs only when enabled
    /// explicitly.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>Poll cadence (CRON). Default every 30 minutes.</summary>
    public string Cron { get; set; } = "*/30 * * * *";

    /// <summary>Upper bound on pages fetched per job invocation.</summary>
    public int MaxPagesPerRun { get; set; } = 20;

    /// <summary>Max attempts per settlement event.</summary>
    public int MaxAttempts { get; set; } = 10;

    /// <summary>
    /// Per-currency GL mapping keyed by settlement currency, e.g.
    /// <code>"Mappings": { "USD": { "BankGl": "1001.04", "CommissionGl": "9001.02", "ClearingGl": "2201.ClearingAccount", "NetIncomeCode": "INC.13", "FeeIncomeCode": "INC.03" } }</code>
    /// </summary>
    public Dictionary<string, ProcessorSettlementGlMapping> Mappings { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// The three GL accounts and two income codes one settlement's GL staging
/// needs, for one currency.
/// </summary>
public class ProcessorSettlementGlMapping
{
    /// <summary>
    /// MissingAccounts treats a blank or whitespace-only value as missing.
    /// </summary>
    public string BankGl { get; set; } = string.Empty;
    public string CommissionGl { get; set; } = string.Empty;
    public string ClearingGl { get; set; } = string.Empty;
    /// <summary>
    /// The income codes are not checked by MissingAccounts, so a mapping with blank codes still
    /// reports complete.
    /// </summary>
    public string NetIncomeCode { get; set; } = string.Empty;
    public string FeeIncomeCode { get; set; } = string.Empty;

    /// <summary>
    /// The subset of the three GL accounts that is blank. Empty list means
    /// complete.
    /// </summary>
    public IReadOnlyList<string> MissingAccounts()
    {
        // Entries are nameof strings in the fixed order BankGl, CommissionGl, ClearingGl, so
        // renaming a property changes what is reported. A newly constructed mapping reports all
        // three.
        var missing = new List<string>();

        if (string.IsNullOrWhiteSpace(BankGl))
            missing.Add(nameof(BankGl));

        if (string.IsNullOrWhiteSpace(CommissionGl))
            missing.Add(nameof(CommissionGl));

        if (string.IsNullOrWhiteSpace(ClearingGl))
            missing.Add(nameof(ClearingGl));

        return missing;
    }
}
