namespace CalvoRia.Modules.EInvoicing.Features.Standing;

/// <summary>
/// What one standing run did: accounts pushed, found unchanged, skipped, whether more wait for the
/// next run, and <c>NotAvailable</c> when the platform has no standings endpoint.
/// </summary>
public sealed record StandingRunResult(int Refreshed, int Unchanged, int Skipped, bool MoreWaiting, string? NotAvailable)
{
    public override string ToString() => NotAvailable is null
        ? $"standing: {Refreshed} refreshed, {Unchanged} unchanged, {Skipped} skipped{(MoreWaiting ? ", more waiting" : string.Empty)}"
        : $"standing: platform endpoint not available ({NotAvailable})";
}
