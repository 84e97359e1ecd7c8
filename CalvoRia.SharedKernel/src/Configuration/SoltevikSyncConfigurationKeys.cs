/*
 * Builds the keys for four sync jobs by putting a job segment in front of a shared setting name.
 * For example, AccountSync(Cron) gives "AccountSync:Cron". The keys have no common root section.
 * GetAllKeys returns 15 fixed keys. It leaves out the per-currency mapping keys, which exist only
 * once a currency code is chosen.
 */
namespace CalvoRia.SharedKernel.Configuration;

public static class SoltevikSyncConfigurationKeys
{
    /// <summary>
    /// A grouping label only; it never appears in any key.
    /// </summary>
    public const string Category = "Soltevik Sync";

    // Shared setting names applied to each job's sub-key prefix.
    public const string Enabled = "Enabled";
    public const string Cron = "Cron";
    public const string ChunkSize = "ChunkSize";
    /// <summary>
    /// GetAllKeys pairs this name with AccountSync and CurrencyRateSync only.
    /// </summary>
    public const string EnabledProviders = "EnabledProviders";

    // Job key prefixes / IDs.
    public const string AccountSyncJobId = "account-sync";
    public const string CurrencyRateSyncJobId = "currency-rate-sync";

    // Sync status push.
    public const string StaleThresholdSeconds = "StaleThresholdSeconds";
    public const string SyncStatusPushJobId = "sync-status-push";

    // Processor settlement sync.
    public const string ProcessorSettlementSyncJobId = "processor-settlement-sync";
    public const string Mappings = "Mappings";
    public const string MaxPagesPerRun = "MaxPagesPerRun";
    public const string MaxAttempts = "MaxAttempts";

    // Per-currency mapping field names (segment of a Mappings sub-key).
    public const string BankGl = "BankGl";
    public const string CommissionGl = "CommissionGl";
    public const string ClearingGl = "ClearingGl";
    public const string NetIncomeCode = "NetIncomeCode";
    public const string FeeIncomeCode = "FeeIncomeCode";

    public static string AccountSync(string settingKey) => $"AccountSync:{settingKey}";
    public static string CurrencyRateSync(string settingKey) => $"CurrencyRateSync:{settingKey}";
    public static string SyncStatusPush(string settingKey) => $"SyncStatusPush:{settingKey}";
    /// <summary>
    /// The prefix equals ProcessorSettlementSyncSettings.SectionName, so these keys fall inside
    /// that options section.
    /// </summary>
    public static string ProcessorSettlementSync(string settingKey) =>
        $"ProcessorSettlementSync:{settingKey}";

    /// <summary>
    /// Full key of a per-currency mapping field, e.g.
    /// <c>ProcessorSettlementSync:Mappings:USD:BankGl</c>.
    /// </summary>
    public static string ProcessorSettlementMapping(string currency, string field) =>
        $"ProcessorSettlementSync:{Mappings}:{currency}:{field}";

    public static IEnumerable<string> GetAllKeys() => new[]
    {
        AccountSync(Enabled),
        AccountSync(Cron),
        AccountSync(ChunkSize),
        AccountSync(EnabledProviders),
        CurrencyRateSync(Enabled),
        CurrencyRateSync(Cron),
        CurrencyRateSync(ChunkSize),
        CurrencyRateSync(EnabledProviders),
        SyncStatusPush(Enabled),
        SyncStatusPush(Cron),
        SyncStatusPush(StaleThresholdSeconds),
        ProcessorSettlementSync(Enabled),
        ProcessorSettlementSync(Cron),
        ProcessorSettlementSync(MaxPagesPerRun),
        ProcessorSettlementSync(MaxAttempts)
    };
}
