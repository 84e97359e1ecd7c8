namespace Telvonex.FDMS.Contracts.Models.Enums;

/// <summary>Security code delivery method</summary>
public enum SendSecurityCodeTo
{
    /// <summary>Email</summary>
    Email = 0,
    /// <summary>PhoneNumber</summary>
    PhoneNumber = 1
}
