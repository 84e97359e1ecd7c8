namespace Telvonex.FDMS.Contracts.Models.Enums;

/// <summary>Canonical FDMS fiscal day statuses</summary>
public enum FiscalDayStatus
{
    /// <summary>
    /// The numeric values are fixed and must not be reordered, since each number maps to a status.
    /// </summary>
    FiscalDayClosed = 0,
    FiscalDayOpened = 1,
    FiscalDayCloseInitiated = 2,
    FiscalDayCloseFailed = 3
}
