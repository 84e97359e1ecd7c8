using System.ComponentModel.DataAnnotations;

namespace Telvonex.FDMS.Contracts.Data.Entities;

/// <summary>
/// One row per tax line of a receipt, so a receipt with two tax rates yields two rows sharing
/// DeviceId, FiscalDayNo and ReceiptGlobalNo. Day-level totals are summed from these rows; the
/// store upserts on that logical key, so re-saving the same receipt replaces its rows instead of
/// adding to them. Rows are deleted once the fiscal day is closed, so a later close under the same
/// day number never sees them.
/// </summary>
public class FiscalDayReceiptSummary
{
    /// <summary>
    /// Surrogate PK — required by the ORM, never surfaced in the public API.
    /// </summary>
    [Key]
    public long Id { get; set; }

    /// <summary>
    /// FDMS device ID. Together with <see cref="FiscalDayNo"/> and <see cref="ReceiptGlobalNo"/>
    /// forms the logical uniqueness constraint of this record.
    /// </summary>
    public int DeviceId { get; set; }

    /// <summary>
    /// The fiscal day number this row belongs to as reported by the FDMS server.
    /// </summary>
    public int FiscalDayNo { get; set; }

    /// <summary>
    /// Per-device global receipt counter (the authoritative receipt sequence number).
    /// </summary>
    public int ReceiptGlobalNo { get; set; }

    /// <summary>Receipt type (<c>FiscalInvoice</c>, <c>CreditNote</c>, <c>DebitNote</c>).</summary>
    public int ReceiptType { get; set; }

    /// <summary>ISO-4217 currency code, e.g. <c>USD</c>.</summary>
    public required string Currency { get; set; }

    /// <summary>Receipt entry type (<c>Normal</c>, <c>Reversal</c>, <c>Adjustment</c>, …).</summary>
    public required string EntryType { get; set; }

    // ── Tax ───────────────────────────────────────────────────────────────────
    // One row per tax line; a receipt with N distinct rates produces N rows.
    // This mirrors exactly how ZIMRA structures each (hsCode, taxPercent) pair.

    /// <summary>Tax ID returned by FDMS for the applicable tax.</summary>
    public int? TaxId { get; set; }

    /// <summary>Tax percentage, e.g. <c>15</c> or <c>0</c>.</summary>
    public decimal? TaxPercent { get; set; }

    /// <summary>Total tax amount for <em>this</em> tax line.</summary>
    public decimal? TaxAmount { get; set; }

    /// <summary>Total sales amount including this tax line.</summary>
    public decimal? SalesAmountWithTax { get; set; }

    // ── Payment ───────────────────────────────────────────────────────────────
    // Duplicated per tax row. The payment amount equals SalesAmountWithTax for
    // receipts where all lines use the same MoneyType, which is the ZIMRA norm.
    // We keep it here so that CalculateDayAmounts can derive day-level totals
    // without a main-receipt join.

    /// <summary>Money type integer as used by FDMS (cash, card, etc.).</summary>
    public int? MoneyType { get; set; }

    // ── Day amounts ───────────────────────────────────────────────────────────

    /// <summary>Full invoice amount for this receipt.</summary>
    public decimal? PaymentAmount { get; set; }
}
