namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Keys under "Heartbeat", e.g. GetFullKey(IntervalSeconds) gives "Heartbeat:IntervalSeconds".
/// </summary>
public static class HeartbeatConfigurationKeys
{
    public const string SectionName = "Heartbeat";

    public const string Enabled = "Enabled";
    public const string IntervalSeconds = "IntervalSeconds";
    /// <summary>
    /// Age in seconds after which a heartbeat counts as stale.
    /// </summary>
    public const string StaleThresholdSeconds = "StaleThresholdSeconds";

    public static string GetFullKey(string settingKey) => $"{SectionName}:{settingKey}";

    public static IEnumerable<string> GetAllKeys() => new[]
    {
        Enabled,
        IntervalSeconds,
        StaleThresholdSeconds
    };
}

/// <summary>
/// With the defaults, heartbeats come every 30 s and go stale after 120 s, so four intervals pass
/// before an instance counts as stale.
/// </summary>
public class HeartbeatConfig
{
    public bool Enabled { get; set; } = true;
    public int IntervalSeconds { get; set; } = 30;
    /// <summary>
    /// Keep this above IntervalSeconds. At or below the interval, a healthy instance can look stale
    /// between beats. The default matches the ServiceHeartbeat.IsStale default.
    /// </summary>
    public int StaleThresholdSeconds { get; set; } = 120;
}

/// <summary>
/// Capability identifiers. All, RequiredScope and DefaultEnabled each hold all ten, and Supported
/// holds all but CloseDay. A new capability must be added to each, otherwise indexer lookups in the
/// dictionaries throw KeyNotFoundException.
/// </summary>
public static class SyncCapabilities
{
    public const string Bills = "bills";

    /// <summary>
    /// Batch/bulk-import bill ingestion — a distinct capability from
    /// per-bill ingestion (<see cref="Bills"/>).
    /// </summary>
    public const string BulkBillImport = "bulk-bill-import";
    public const string Payments = "payments";
    public const string PaymentReversals = "payment-reversals";
    public const string Fiscalization = "fiscalization";
    public const string AccountSync = "account-sync";
    public const string CurrencyRates = "currency-rates";
    public const string CloseDay = "close-day";
    public const string Statements = "statements";

    /// <summary>
    /// Pull (non-positive) bills. Distinct from the positive-amount Bills
    /// capability.
    /// </summary>
    public const string BillsNonPositive = "bills-non-positive";

    /// <summary>
    /// Same key set as RequiredScope and DefaultEnabled.
    /// </summary>
    public static readonly string[] All =
    {
        Bills,
        BulkBillImport,
        Payments,
        PaymentReversals,
        Fiscalization,
        AccountSync,
        CurrencyRates,
        CloseDay,
        Statements,
        BillsNonPositive
    };

    /// <summary>
    /// Capabilities that are supported. CloseDay is registered but not
    /// listed as supported.
    /// </summary>
    public static readonly string[] Supported =
    {
        Bills,
        BulkBillImport,
        Payments,
        PaymentReversals,
        Fiscalization,
        AccountSync,
        CurrencyRates,
        Statements,
        BillsNonPositive
    };

    /// <summary>
    /// Scope the configured client credentials must be granted to enable
    /// each capability.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> RequiredScope =
        new Dictionary<string, string>
        {
            [Bills] = "soltevik:bills",
            [BulkBillImport] = "soltevik:bills",
            [Payments] = "soltevik:bills",
            [PaymentReversals] = "soltevik:bills",
            [Fiscalization] = "soltevik:bills",
            [AccountSync] = "soltevik:bills",
            [CurrencyRates] = "soltevik:bills",
            [CloseDay] = "soltevik:bills",
            [Statements] = "soltevik:bills",
            [BillsNonPositive] = "soltevik:bills"
        };

    /// <summary>
    /// Default per-capability on/off when no explicit setting exists.
    /// BillsNonPositive defaults to off and must be enabled explicitly;
    /// every other capability defaults to on.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, bool> DefaultEnabled =
        new Dictionary<string, bool>
        {
            [Bills] = true,
            [BulkBillImport] = true,
            [Payments] = true,
            [PaymentReversals] = true,
            [Fiscalization] = true,
            [AccountSync] = true,
            [CurrencyRates] = true,
            [CloseDay] = true,
            [Statements] = true,
            [BillsNonPositive] = false
        };
}
