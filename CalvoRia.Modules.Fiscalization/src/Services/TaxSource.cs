namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Where a resolved tax rate came from. Mapped and Declared are high-confidence;
/// Deduced and Policy are the fallback tiers.
/// </summary>
public enum TaxSource
{
    /// <summary>Resolved against the tax mapping registry.</summary>
    Mapped,

    /// <summary>No registry row; fell back to the rate declared by the ServiceCode itself.</summary>
    Declared,

    /// <summary>Deduced from the device's own published tax catalog.</summary>
    Deduced,

    /// <summary>Last resort — the standard/default rate, so a bill is never blocked outright.</summary>
    Policy
}
