namespace Telvonex.FDMS.Contracts.Models.Enums;

/// <summary>User status after registration</summary>
public enum UserStatus
{
    /// <summary>
    /// The values 0 to 2 are the user status numbers and must not be renumbered.
    /// </summary>
    Active = 0,
    Blocked = 1,
    NotConfirmed = 2
}
