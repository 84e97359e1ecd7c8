namespace CalvoRia.ErpPlugin.Dalrofen.Services;

/// <summary>
/// Named payment types accepted by Dalrofen tblRet_Payment.tiPaymentType.
/// Names match Dalrofen's database source: Cash, Card, Cheque, Bank, Electronic, OnlinePayment.
/// </summary>
internal enum DalrofenPaymentType
{
    /// <summary>
    /// Numeric values are what tiPaymentType stores, so they must not be renumbered or reordered.
    /// </summary>
    Cash = 0,
    Card = 1,
    Cheque = 2,
    Bank = 3,
    Electronic = 4,
    OnlinePayment = 5
}
