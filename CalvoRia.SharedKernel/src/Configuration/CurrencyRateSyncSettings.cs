namespace CalvoRia.SharedKernel.Configuration;

public class CurrencyRateSyncSettings
{
    public const string SectionName = "CurrencyRateSync";
    public bool Enabled { get; set; }
    /// <summary>
    /// Default cron fires at minute zero of every hour, far more often than the daily account sync.
    /// </summary>
    public string Cron { get; set; } = "0 * * * *";
    public int ChunkSize { get; set; } = 50;
    /// <summary>
    /// Provider codes the scheduled job iterates. Empty (the default) =
    /// every currently active ERP integration row. Set per deployment to
    /// sync only a subset, e.g. ["dalrofen-erp"].
    /// </summary>
    public string[] EnabledProviders { get; set; } = [];
}
