namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// The current Soltevik tax-invoice document for a bill. There is one invoice per billing period (the
/// current one replaces the prior facsimile), so this carries the invoice document URL and the image
/// bytes are fetched from it on demand. Amounts here are the invoice's own totals — they may differ
/// from the bill total and are informational (the statement remains the source of truth for any
/// reconciliation). Null fields when e.g. <c>bills.tax_invoice_id</c> has not been linked yet.
/// </summary>
/// <param name="InvoiceDate">
/// When the invoice was issued (<c>metadata.document.createDatetime</c>), pinned to UTC. Null
/// when the document carries no parseable timestamp — e.g. the no-document placeholder.
/// </param>
public record SoltevikTaxInvoiceDto
{
    /// <summary>
    /// The three identifiers default to empty rather than null, so check them for emptiness. Only
    /// the remaining members can be null.
    /// </summary>
    public string BillNo { get; init; } = string.Empty;
    public string InvoiceNumber { get; init; } = string.Empty;
    public string InvoiceUrl { get; init; } = string.Empty;
    public string? AccountNumber { get; init; }
    /// <summary>
    /// These are the invoice's own totals. They are not required to match the bill total.
    /// </summary>
    public decimal? Amount { get; init; }
    public decimal? TaxAmount { get; init; }
    public DateTimeOffset? InvoiceDate { get; init; }
}
