namespace Telvonex.FDMS.Contracts.Extensions;

/// <summary>
/// Cached CAT (Central Africa Time, UTC+2) timezone info, plus a helper for
/// converting now-UTC into Zimbabwe local time. Use this anywhere ZIMRA-bound
/// timestamps are stamped so audit fields agree across DB, logs, and FDMS.
///
/// This is a fixed +2 offset.
/// </summary>
public static class CatTimeZone
{
    /// <summary>
    /// A custom zone with no adjustment rules has no daylight saving, so every conversion adds
    /// exactly two hours; a 10:00 UTC instant reads 12:00.
    /// </summary>
    private static readonly TimeZoneInfo Cat = TimeZoneInfo.CreateCustomTimeZone(
        "CAT", TimeSpan.FromHours(2), "Central Africa Time", "Central Africa Time");

    /// <summary>Current time in Zimbabwe (CAT, UTC+2), as DateTime.</summary>
    public static DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Cat);
}
