namespace CalvoRia.SharedKernel.Contracts.Scheduling;

/// <summary>
/// How a scheduled event picks its zone without naming one.
/// <para>
/// The Dalrofen envelope has one zone — the ERP's — so Dalrofen belongs in
/// exactly one group. Everything server-internal stays in
/// <see cref="Business" />.
/// </para>
/// </summary>
public enum ScheduleGroup
{
    /// <summary>Server-local time: database upkeep, retention, maintenance.</summary>
    Business,

    /// <summary>The Dalrofen envelope: ingestion passes and the workflow processor.</summary>
    Pipeline,

    /// <summary>
    /// Soltevik-backend feed pushes — currency rates, and reservation-stock delta sync
    /// when that lands. Window-gated: a push fires only inside its group's time window.
    /// <para>
    /// The windows are NEGATIVE knowledge — "rates are not finished before 09:00,
    /// and by then USD is out of lookback" — so a failed or skipped push leaves no
    /// intentional window around it. That is why <c>WindowHours</c> is configurable
    /// here (<c>Scheduling:SoltevikFeeds:WindowHours</c>, default 09:00-23:00) rather
    /// than left empty: nobody has decided to skip the afternoon.
    /// </para>
    /// </summary>
    SoltevikFeeds,

    /// <summary>Engine-managed schedules no tenant can switch off or re-time; server-local time.</summary>
    Automation,
}
