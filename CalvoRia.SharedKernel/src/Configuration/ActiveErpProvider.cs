namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// The single source of truth for which ERP provider integration is active.
/// </summary>
/// <remarks>
/// The deployment defines which ERP it connects to (e.g. Dalrofen on one install,
/// Sage on another). Swapping the ERP is a wiring change, never a change to the soltevik call sites.
/// </remarks>
public enum ActiveErpProvider
{
    /// <summary>No ERP integration (startup-refusal / read-only intake). Not a runnable ERP — the fake
    /// belongs to the test tier, never the host.</summary>
    None = 0,

    /// <summary>Dalrofen ERP. The only <i>runnable</i> provider.</summary>
    Dalrofen,

    /// <summary>Sage ERP. Tier-1: stub exists, methods not yet implemented.</summary>
    Sage,

    /// <summary>
    /// Test / demo double. NOT runnable — selectable only by test fixtures that build host-lite.
    /// </summary>
    Fake
}
