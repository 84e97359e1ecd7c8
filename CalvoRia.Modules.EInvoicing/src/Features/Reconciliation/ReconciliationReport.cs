using System.Globalization;

namespace CalvoRia.Modules.EInvoicing.Features.Reconciliation;

/// <summary>
/// One provider + currency, three ways: what the platform says it received,
/// what the ERP posted, and what the platform holds once transmitted. Three
/// figures rather than two because a pair can agree while all being wrong, and
/// a drop inside the platform is the failure this module is most likely to have.
/// </summary>
public sealed record ReconciliationLine(
    string Provider,
    string Currency,
    decimal? Platform,
    decimal Received,
    decimal InErp)
{
    /// <summary>
    /// The pair agrees within half a cent, and — where the platform reported it
    /// — the drop did not happen.
    /// </summary>
    public bool Balanced =>
        Math.Abs(Received - InErp) < 0.005m
        && (Platform is null || Math.Abs(Platform.Value - Received) < 0.005m);
}

/// <summary>
/// A line is Balanced when figures differ by less than half a cent: Received 100.004 against InErp
/// 100.00 passes, 100.005 does not. A null Platform skips its check.
/// </summary>
public sealed record ReconciliationReport(
    DateOnly Day,
    IReadOnlyList<ReconciliationLine> Lines,
    IReadOnlyList<string> Unposted,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Any unposted entry makes the day unbalanced even when every line agrees.
    /// </summary>
    public bool IsBalanced => Lines.All(l => l.Balanced) && Unposted.Count == 0;

    /// <summary>
    /// Invariant N2 prints 1234.5 as "1,234.50" whatever the host culture.
    /// </summary>
    public override string ToString() =>
        $"{Day:yyyy-MM-dd}: {(IsBalanced ? "balanced" : "DIFFERENCES")}; "
        + string.Join("; ", Lines.Select(l =>
            $"{l.Provider} {l.Currency} platform {l.Platform?.ToString("N2", CultureInfo.InvariantCulture) ?? "n/a"}, "
            + $"received {l.Received.ToString("N2", CultureInfo.InvariantCulture)}, ERP {l.InErp.ToString("N2", CultureInfo.InvariantCulture)}"))
        + (Unposted.Count == 0 ? string.Empty : "; not posted: " + string.Join(", ", Unposted))
        + (Notes.Count == 0 ? string.Empty : "; " + string.Join("; ", Notes));
}
