namespace Telvonex.SagePastel.Bridge.Contracts;

/// <summary>
/// The bridge's counter-ledger routes (the kernel's IErpCounterLedger over the bridge), shared by CalvoRia.ErpPlugin.Sage's
/// SageCounterLedger and the bridge host. Same secret header and <see cref="BridgeError"/> body as
/// <see cref="BridgeRoutes"/>; JSON bodies use web (camelCase) names.
/// </summary>
public static class CounterLedgerRoutes
{
    /// <summary>GET with ?after=&amp;limit=: registered debtors in account order, one page at a time.</summary>
    public const string Debtors = "/counter/debtors";
    public const string Services = "/counter/services";
    public const string Routes = "/counter/routes";
    /// <summary>GET with ?currency=.</summary>
    public const string Standing = "/counter/standings/{accountNumber}";
    /// <summary>GET with an optional ?cursor=.</summary>
    public const string Changes = "/counter/changes";
    public const string Postings = "/counter/postings";
    public const string Posting = "/counter/postings/{reference}";
}
