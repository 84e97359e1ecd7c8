namespace Telvonex.FDMS.Contracts.Constants;

/// <summary>
/// Well-known ZIMRA sentinel HS codes for the three standard Zimbabwe tax categories.
/// Substitute your own confirmed HS codes if ZIMRA has issued you product-specific values.
/// </summary>
public static class ZimraDefaultHsCodes
{
    /// <summary>Standard Rated — 15 %.</summary>
    public const string StandardRated = "99001000";

    /// <summary>Zero Rated — 0 %.</summary>
    public const string ZeroRated = "99002000";

    /// <summary>Exempt — no VAT applies.</summary>
    public const string Exempt = "99003000";

    /// <summary>
    /// Returns the appropriate default HS code for a given ZIMRA tax percentage.
    /// </summary>
    public static string ForTaxPercent(decimal? taxPercent) =>
        taxPercent switch
        {
            null          => Exempt,
            0m            => ZeroRated,
            _             => StandardRated,
        };
}
