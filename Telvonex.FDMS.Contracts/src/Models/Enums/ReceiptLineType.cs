namespace Telvonex.FDMS.Contracts.Models.Enums;

/// <summary>Line type: 0 = Sale, 1 = Discount</summary>
public enum ReceiptLineType
{
    /// <summary>
    /// The values 0 and 1 are the line type numbers and must stay as they are.
    /// </summary>
    Sale = 0,       // 0
    Discount = 1    // 1
}
