namespace CalvoRia.SharedKernel.Services;

using System.Threading;
using CalvoRia.SharedKernel.Contracts.Services;

/// <summary>
/// The sole <see cref="IErpProviderHold"/> implementation: the process-wide cross-job guard that
/// fail-stops every ERP write pipeline while the provider is held. Thread-safe — a write
/// volatile-reads <see cref="Current"/> and a failed write publishes through <see cref="Hold"/>,
/// from any job's thread at any time; no lock is needed because the held state is an immutable,
/// fully-built <see cref="ErpHold"/> swapped in whole (publish-then-expire).
/// </summary>
/// <remarks>
/// <para>
/// Lifetime-bound: the configured lifetime (or <see cref="DefaultLifetime"/> when none is given)
/// bounds how long jobs stay stopped after the last <see cref="Hold"/> call. Writers re-hold on
/// every failed write, so a genuinely-still-held ERP keeps the guard up for as long as it errors.
/// </para>
/// </remarks>
public sealed class ErpProviderHold : IErpProviderHold
{
    /// <summary>
    /// Time from the last <see cref="Hold"/> call before the state expires on its own, used when
    /// no lifetime is supplied.
    /// </summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes( 2 );

    private TimeProvider _time;
    private readonly TimeSpan _lifetime;
    private ErpHold? _hold;

    /// <summary>Creates the guard, clear until the first <see cref="Hold"/>.</summary>
    /// <param name="time">Clock the state is timestamped and expired on.</param>
    /// <param name="lifetime">
    /// How long after the last <see cref="Hold"/> call the state expires. Null → <see cref="DefaultLifetime"/>.
    /// </param>
    public ErpProviderHold( TimeProvider time, TimeSpan? lifetime = null )
    {
        _time = time;
        // A zero or negative lifetime makes every hold lapse at once, so Current returns null
        // straight after Hold.
        _lifetime = lifetime ?? DefaultLifetime;
    }

    /// <inheritdoc />
    public ErpHold? Current
    {
        get
        {
            // Volatile.Read pairs with the Volatile.Write in Hold, so a reader on any thread sees
            // a fully built ErpHold. Nothing ever clears _hold; a lapsed hold stays stored and is
            // simply read as null.
            ErpHold? hold = Volatile.Read( ref _hold );
            // The comparison is strict, so a hold whose Until equals the current time already
            // reads as lapsed.
            return hold is not null && hold.Until > _time.GetUtcNow()
                ? hold
                : null;
        }
    }

    /// <inheritdoc />
    public void Hold( string provider, string reason, string? fixCommand )
    {
        // One reading of the clock feeds both Since and Until, so the two are consistent for a
        // single call.
        DateTimeOffset now = _time.GetUtcNow();

        // Keep the original Since while the same failure is still happening (same reason); a
        // different failure — or the first one after a lapse — restarts the clock so
        // "stopped since" stays true.
        ErpHold? current = Current;
        // Until always counts from this call. With the default two minutes, a hold at 10:00:00
        // lasts to 10:02:00, and a repeat at 10:01:30 extends it to 10:03:30.
        DateTimeOffset until = now + _lifetime;

        Volatile.Write( ref _hold, new ErpHold(
            provider,
            reason,
            fixCommand,
            current is not null && current.Reason == reason ? current.Since : now,
            until ) );
    }
}
