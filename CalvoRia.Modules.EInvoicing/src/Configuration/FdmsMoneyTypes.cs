namespace CalvoRia.Modules.EInvoicing.Configuration;

/// <summary>
/// FDMS MoneyType vocabulary. Send one of these exact strings.
/// </summary>
public static class FdmsMoneyTypes
{
    /// <summary>
    /// Normalize returns these exact spellings. " card " becomes "Card", while null or an unlisted
    /// value gives null.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "Cash", "Card", "MobileWallet", "Coupon", "Credit", "BankTransfer", "Other",
    ];

    /// <summary>The listed spelling of the value, or <c>null</c> when it is not a listed money type.</summary>
    public static string? Normalize(string? value) =>
        All.FirstOrDefault(t => string.Equals(t, value?.Trim(), StringComparison.OrdinalIgnoreCase));
}
