namespace Telvonex.SagePastel.Bridge.Contracts;

/// <summary>
/// The bridge's local HTTP API: one route per client call, the secret header and the error body.
/// Shared by <see cref="Client.PastelBridgeClient"/> and the bridge host so the two cannot drift.
/// </summary>
public static class BridgeRoutes
{
    /// <summary>Every call except <see cref="Health"/> and the base URL carries the shared secret here.</summary>
    public const string SecretHeader = "X-Bridge-Secret";

    public const string Health = "/health";
    public const string Version = "/version";
    public const string Currencies = "/currencies";

    /// <summary>PUT, keyed by the Soltevik payment id so a retried create finds the first receipt.</summary>
    public const string Receipt = "/receipts/{soltevikPaymentId}";
    public const string PostReceipt = "/receipts/{erpTransactionId}/post";
    public const string ReceiptByPayment = "/receipts/by-payment/{soltevikPaymentId}";
    public const string FullReceipt = "/receipts/{erpTransactionId}";

    /// <summary>GET with ?year=&amp;month=&amp;currency=.</summary>
    public const string Statement = "/statements/{accountNumber}";
    public const string StatementsQuery = "/statements/query";

    public const string BillingPeriods = "/billing-periods";
    /// <summary>GET with an optional ?currency=.</summary>
    public const string LatestBillingPeriod = "/billing-periods/latest";

    public const string SettlementJournal = "/settlements";
    /// <summary>GET with ?currency=.</summary>
    public const string SettlementLeg = "/settlements/legs/{reference}";

    /// <summary>Fills one route template's placeholder, escaped.</summary>
    public static string Fill(string template, string value)
    {
        var open = template.IndexOf('{');
        var close = template.IndexOf('}', open);
        return template[..open] + Uri.EscapeDataString(value) + template[(close + 1)..];
    }
}

/// <summary>The JSON body of every non-2xx answer.</summary>
public sealed record BridgeError(string Code, string Description);
