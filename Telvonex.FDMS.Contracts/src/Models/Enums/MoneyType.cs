namespace Telvonex.FDMS.Contracts.Models.Enums;

/// <summary>
/// Payment method.
/// </summary>
public enum MoneyType
{
    /// <summary> Cash </summary>
    Cash = 0,

    /// <summary> Card </summary>
    Card = 1,

    /// <summary> Mobile Money </summary>
    MobileWallet = 2,

    /// <summary> Coupon </summary>
    Coupon = 3,

    /// <summary> Credit </summary>
    Credit = 4,

    /// <summary> BankTransfer </summary>
    BankTransfer = 5,

    /// <summary> Other </summary>
    Other = 6
}
