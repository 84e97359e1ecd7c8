namespace CalvoRia.Modules.EInvoicing.Domain;

/// <summary>One e-invoicing document waiting to be posted into the counter's ERP ledger.</summary>
public sealed class CounterTransaction
{
    /// <summary>The platform's id for the document. The key that makes posting safe to repeat.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// A credit note finds its original through this number, not through Id.
    /// </summary>
    public string DocumentNo { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string? AccountNo { get; set; }
    public string Currency { get; set; } = string.Empty;
    public decimal Total { get; set; }

    /// <summary>The document as the platform sent it, kept verbatim so posting it again needs no trip back.</summary>
    public string PayloadJson { get; set; } = string.Empty;

    /// <summary>The ERP ids written so far, so a document that fails half way is not written twice.</summary>
    public string PostedJson { get; set; } = "{}";

    /// <summary>
    /// Pending documents post in this order, so an invoice posts before a later credit note.
    /// </summary>
    public DateTimeOffset FiscalisedAt { get; set; }
    public CounterTransactionStatus Status { get; set; }
    /// <summary>
    /// This is never reset, so it keeps driving the back-off step after a replay.
    /// </summary>
    public int Attempts { get; set; }
    public string? LastError { get; set; }

    /// <summary>
    /// Null means due at once.
    /// </summary>
    public DateTimeOffset? NextAttemptAtUtc { get; set; }

    /// <summary>The status the platform last heard about.</summary>
    public string? ReportedStatus { get; set; }

    /// <summary>
    /// Set when the platform has not yet heard the current status. Cleared only after a successful
    /// report.
    /// </summary>
    public bool NeedsReport { get; set; }

    public DateTimeOffset ReceivedAtUtc { get; set; }
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
