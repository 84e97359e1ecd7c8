namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Every member is optional. Status and ProcessingLocation are free strings, checked against no
/// fixed set of values here.
/// </summary>
public record AuditInfo
{
    public DateTimeOffset? CreatedDate { get; init; }

    public DateTimeOffset? PostedDate { get; init; }

    public DateTimeOffset? LastModifiedDate { get; init; }

    public string? Status { get; init; }

    /// <summary>
    /// Where the record sits in its workflow - "DRAFT" or "POSTED" for invoices. Carried so a
    /// consuming plugin can attempt an update only of something not yet posted.
    /// </summary>
    public string? ProcessingLocation { get; init; }

    /// <summary>
    /// ERP-specific audit columns, keyed by their UI label (e.g. "Posted Date"). Lets the audit record
    /// carry system-specific records without the plugin that creates it having to know about any consuming UI.
    /// Null or empty when the provider has nothing extra.
    /// </summary>
    public Dictionary<string, object>? AuditFields { get; init; }
}
