namespace CalvoRia.SharedKernel.Contracts.Scheduling;

/// <summary>Where a group's UTC offset is read from at resync time.</summary>
public enum ScheduleZoneSource
{
    /// <summary>The host's own local offset — Windows zone ID.</summary>
    ServerLocal,

    /// <summary>
    /// The FDMS fiscal-day timezone, resolved through the active plugin's
    /// generic <c>FiscalDayTimezone</c> TDL property. Falls back to the offset
    /// alone when the plugin or the day record is absent.
    /// </summary>
    Fdms
}
