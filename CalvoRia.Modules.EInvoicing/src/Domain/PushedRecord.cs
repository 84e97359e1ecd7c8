namespace CalvoRia.Modules.EInvoicing.Domain;

/// <summary>
/// One record that has been pushed to the platform: a stock item or a customer account. The natural key is its
/// row in the ERP (an item code, an account number), so the hash is what tells a push that the platform already
/// has the current version and nothing needs to be sent.
/// </summary>
public sealed class PushedRecord
{
    /// <summary>The kind of record: <c>product</c> or <c>customer</c>.</summary>
    public string Kind { get; set; } = string.Empty;

    /// <summary>The ERP's own unique key for the record.</summary>
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// A hash that differs from the current record's means the record has to be pushed again.
    /// </summary>
    public string Hash { get; set; } = string.Empty;

    /// <summary>What was sent, in short.</summary>
    public string Detail { get; set; } = string.Empty;

    public bool IsActive { get; set; } = true;
    public DateTimeOffset PushedAtUtc { get; set; }
}

#if EINVOICING_SHORT_KINDS // duplicate of PushedRecordKinds in EInvoicingDomainConstants.cs (the fuller copy, built)
/// <summary>
/// Queries compare Kind against these exact strings, so stored values must use the same spelling.
/// </summary>
public static class PushedRecordKinds
{
    public const string Product = "product";
    public const string Customer = "customer";
}
#endif
