namespace CalvoRia.SharedKernel.Configuration;

public class AccountSyncSettings
{
    /// <summary>
    /// Configuration section name this class binds from.
    /// </summary>
    public const string SectionName = "AccountSync";
    public bool Enabled { get; set; }
    /// <summary>
    /// Default cron runs once a day at 03:00; Enabled defaults to false.
    /// </summary>
    public string Cron { get; set; } = "0 3 * * *";
    public int ChunkSize { get; set; } = 200;
    /// <summary>
    /// Provider codes the scheduled job iterates. Empty (the default) =
    /// every currently active ERP integration row. Set per deployment to
    /// sync only a subset, e.g. ["dalrofen-erp"].
    /// </summary>
    public string[] EnabledProviders { get; set; } = [];
}
