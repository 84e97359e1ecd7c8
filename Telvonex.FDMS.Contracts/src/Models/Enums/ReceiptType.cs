/*
 * Receipt kinds with explicit values; FiscalInvoice is 0, the enum's default.
 */
namespace Telvonex.FDMS.Contracts.Models.Enums
{
    /// <summary>Receipt document type</summary>
    public enum ReceiptType
    {
        FiscalInvoice = 0,
        CreditNote = 1,
        DebitNote = 2
    }
}
