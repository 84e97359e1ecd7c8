namespace CalvoRia.Modules.EInvoicing.Domain;

/// <summary>A small key/value store for sync cursors and link state, so nothing is read twice or out of order.</summary>
public sealed class SyncStateEntry
{
    /// <summary>
    /// Entries are looked up by this name, e.g. "counter-cursor" or "last-run:counter".
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
