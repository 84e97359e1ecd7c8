namespace Telvonex.FDMS.Contracts.Models.Enums;

/// <summary>
/// Printing form hint (sent as <c>printForm</c> on receipts).
/// </summary>
public enum ReceiptPrintForm
{
    /// <summary>48mm receipt printer format (ZIMRA value 0).</summary>
    Receipt48,
    /// <summary>A4 invoice format (ZIMRA value 1).</summary>
    InvoiceA4
}
