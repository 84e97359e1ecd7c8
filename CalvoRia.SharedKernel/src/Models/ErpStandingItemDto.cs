namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// One receivable bill as the ERP reports it: a posted line the customer still owes against.
/// <c>Amount</c> is the billed total, <c>Paid</c> what has been received against it and
/// <c>Owed</c> the remaining balance. <c>Date</c> is an offset-qualified instant.
/// </summary>
public sealed record ErpStandingItemDto
{
    public string BillId { get; init; } = string.Empty;
    public DateTimeOffset Date { get; init; }
    public string Reference { get; init; } = string.Empty;
    public string ServiceCode { get; init; } = string.Empty;
    public string Service { get; init; } = string.Empty;
    public decimal Amount { get; init; }
    public decimal Paid { get; init; }
    /// <summary>
    /// Owed is carried as reported and is not computed from Amount minus Paid here, so nothing in
    /// this record keeps the three consistent.
    /// </summary>
    public decimal Owed { get; init; }
}
