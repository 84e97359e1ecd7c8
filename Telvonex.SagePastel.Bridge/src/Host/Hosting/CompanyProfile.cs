namespace Telvonex.SagePastel.Bridge.Host.Hosting;

/// <summary>Receivables and-or payables ledger shape.</summary>
public enum LedgerMode
{
    /// <summary>
    /// Unlike the other enums, zero here is a real choice, so an unset value reads as OpenItem.
    /// </summary>
    OpenItem = 0,
    BalanceForward = 1,
}

/// <summary>Payment-to-invoice matching behaviour. Unspecified = unknown.</summary>
public enum MatchingMode
{
    /// <summary>
    /// Zero is the default for an unset value, so an undeclared mode reads as unknown rather than
    /// as no matching.
    /// </summary>
    Unspecified = 0,
    None = 1,
    Targeted = 2,
    OldestFirst = 3,
    Suggest = Targeted,
    Auto = OldestFirst,
}

/// <summary>VAT classification the connector may assume for a document.</summary>
public enum TaxClass
{
    /// <summary>
    /// Zero keeps a missing classification from defaulting to a real VAT class.
    /// </summary>
    Unclassified = 0,
    Standard = 1,
    ZeroRated = 2,
    Exempt = 3,
}

/// <summary>
/// Currency shape of this installation.
/// </summary>
public enum CurrencyMode
{
    /// <summary>
    /// Not declared — the profile is incomplete.
    /// </summary>
    Unspecified = 0,

    /// <summary>
    /// A single-currency installation.
    /// </summary>
    SingleCurrency = 1,

    /// <summary>
    /// An installation with the multi-currency module.
    /// </summary>
    MultiCurrencyModule = 2,

    /// <summary>
    /// An installation where each database keeps its own currency.
    /// </summary>
    DatabasePerCurrency = 3,
}

/// <summary>
/// Whether a cross-currency tender may be converted by the connector.
/// </summary>
public enum CrossCurrencyTenderPolicy
{
    /// <summary>
    /// Refuse any tender in a foreign currency. Fail-closed default.
    /// </summary>
    Refuse = 0,

    /// <summary>
    /// Conversion at the table exchange rate is permitted for this site.
    /// </summary>
    ConvertAtTableRate = 1,
}
