namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Settings for the bill ingestion gate, bound from the BillIngestion section; every property has a
/// default, so an absent section still binds.
/// </summary>
public class BillIngestionSettings
{
    public const string SectionName = "BillIngestion";
    /// <summary>
    /// Defaults to false when the key is absent, unlike SuppressNonPositiveMessages, which defaults
    /// to true.
    /// </summary>
    public bool AllowNonPositiveBills { get; set; }

    /// <summary>
    /// Provider codes whose bills run through the ingestion gate (teams
    /// messages + non-positive-bill checks). Empty (the default) = EVERY
    /// provider, which is how it worked before this setting existed — so the
    /// key is opt-in and changes nothing until you name providers.
    /// Turn it on when a non-primary ERP must stay quiet while its integration
    /// is in development.
    /// </summary>
    public string[] EnabledProviders { get; set; } = [];

    /// <summary>
    /// When the gate is active for a provider, don't post the per-bill teams
    /// messages at all (profile-assigned conversations AND the anomaly room).
    /// Default TRUE: with just "EnabledProviders" the gate's rules still run —
    /// a partial bill for an unmeasured or a negative-consumption customer
    /// was halting the run and posting to the anomaly room — so the named
    /// provider's bills were still noisy. Gating a provider should silence
    /// it; set this false to keep the anomaly alerts while still gating the
    /// conversations.
    /// </summary>
    public bool SuppressNonPositiveMessages { get; set; } = true;
}
