namespace CalvoRia.Modules.EInvoicing.Features.Counter;

/// <summary>
/// The per-poll tally, for the hosted service's heartbeat:
/// <c>NotAvailable</c> when the platform feed is absent, and the counts
/// otherwise.
/// </summary>
public sealed record CounterRunResult(
    int Received, int Posted, int Held, int NeedsAttention, int Reported, string? NotAvailable)
{
    /// <summary>
    /// Once NotAvailable is set, the counts are left out of the heartbeat line.
    /// </summary>
    public override string ToString() => NotAvailable is null
        ? $"counter: {Received} received, {Posted} posted, {Held} held, " +
          $"{NeedsAttention} need attention, {Reported} reported"
        : "counter: platform feed not available (" + NotAvailable + ")";
}
