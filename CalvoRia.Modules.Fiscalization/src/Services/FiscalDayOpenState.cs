using Telvonex.FDMS.Contracts.Models.Enums;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// The fiscal day's persisted state as the read layer surfaces it — whether a fiscal day
/// is OPEN, and when it was opened. This is the riskiest convention in the module, so the
/// conversion from the authority's raw storage lives exactly once, here, in <see cref="From"/>.
/// </summary>
/// <remarks>
/// <para>
/// WHY THIS IS PERSISTED STATE, NOT A GATE. <see cref="IsOpen"/> sits in the read DTO for
/// the operator's own situational awareness — Telvonex can mark a travel-mode midnight receipt
/// <c>open=true</c>, and an operator needs to see that rather than infer it. A caller that later
/// grows an open-fiscal-day precondition decides explicitly how to treat a reconnect-origin
/// receipt, and that decision belongs in that caller's design, not in this read path.
/// </para>
/// <para>
/// WHY THE STORED <c>DateTime</c> IS REINTERPRETED AS CAT, NOT CONVERTED. The stored open time
/// is taken as the Central Africa Time wall-clock of the open instant: its <c>Kind</c> is
/// discarded and the fixed +02:00 offset is attached via <see cref="DateTimeOffset"/>, without
/// consulting this host's clock or time zone. The CAT offset is fixed by policy, so the snapshot
/// records that policy rather than depending on this host's clock.
/// </para>
/// </remarks>
public sealed record FiscalDayOpenState(bool IsOpen, DateTimeOffset? OpenedAt)
{
    /// <summary>CAT: Central Africa Time is UTC+2, fixed yearround — no DST.</summary>
    private static readonly TimeSpan CatOffset = TimeSpan.FromHours(2);

    /// <summary>A device with no persisted state — closed, never opened.</summary>
    public static readonly FiscalDayOpenState Closed = new(IsOpen: false, OpenedAt: null);

    /// <summary>
    /// Builds the read state from the authority's persisted representation. Any status other
    /// than the recognised OPEN values reads as closed — the read layer reports fiscal facts,
    /// it never guesses at an unknown status or invents a day that isn't there.
    /// </summary>
    public static FiscalDayOpenState From(string fiscalDayStatus, DateTime? openedAtCat)
    {
        // Parsing is case-sensitive and fails on null or empty input, so those read as closed. A
        // numeric string can parse to an undefined value, but only the three members below pass,
        // and both close states still count as an open day.
        if (!Enum.TryParse(fiscalDayStatus, ignoreCase: false, out FiscalDayStatus status) ||
            status is not (FiscalDayStatus.FiscalDayOpened
                or FiscalDayStatus.FiscalDayCloseInitiated
                or FiscalDayStatus.FiscalDayCloseFailed))
        {
            return Closed;
        }

        // The Kind is reset because DateTimeOffset rejects a Utc-kind value paired with a nonzero
        // offset. A stored 08:30 becomes 08:30+02:00, which is 06:30 UTC. A null open time leaves
        // OpenedAt null even while the day is open.
        return new FiscalDayOpenState(
            IsOpen: true,
            OpenedAt: openedAtCat.HasValue
                ? new DateTimeOffset(DateTime.SpecifyKind(openedAtCat.Value, DateTimeKind.Unspecified), CatOffset)
                : null);
    }
}
