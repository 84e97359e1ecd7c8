// Stand-in for the Sage Pastel Bridge service host: reads bridge-config.json through Telvonex.SagePastel.Bridge's BridgeConfigLocator,
// BridgeConfig and DpapiSecret, listens on Listen.Url and serves the routes of BridgeRoutes over an in-memory
// ledger (seeded from sage-ledger.json beside the config file, when present). A wrong X-Bridge-Secret gets 401.
// It holds no valid Sage SDK licence, so every SDK write (receipts, settlement journals, counter postings) gets 403.
using System.Security.Cryptography;
using System.Text;
using Telvonex.SagePastel.Bridge.ConfigTool.Wizard;
using Telvonex.SagePastel.Bridge.Contracts;
using Telvonex.SagePastel.Bridge.Contracts.Models;
using Telvonex.SagePastel.Bridge.Host.Hosting;

namespace SagePastelBridge;

public static class BridgeHost
{
    /// <summary>Builds the bridge; <c>--config &lt;path&gt;</c> names the config file, else the locator chooses.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var location = BridgeConfigLocator.Resolve(builder.Configuration["config"]);
        if (!location.Exists)
            throw new FileNotFoundException($"bridge-config.json not found ({location.Source}): {location.Path}");

        var config = new BridgeConfig();
        new ConfigurationBuilder().AddJsonFile(location.Path, optional: false).Build().Bind(config);
        var errors = config.Validate().ToList();
        if (errors.Count > 0)
            throw new InvalidOperationException("The bridge refuses to start; missing or invalid: " + string.Join(", ", errors));

        var secret = Encoding.UTF8.GetBytes(DpapiSecret.Decrypt(config.Listen.SharedSecret));
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(config.Listen.Url.TrimEnd('/'));

        var seedPath = Path.Combine(Path.GetDirectoryName(location.Path)!, "sage-ledger.json");
        var ledger = new SageLedger(config, seedPath);
        var app = builder.Build();

        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "/";
            if (path is "/" or BridgeRoutes.Health)
            {
                await next(context);
                return;
            }

            var given = Encoding.UTF8.GetBytes(context.Request.Headers[BridgeRoutes.SecretHeader].ToString());
            if (!CryptographicOperations.FixedTimeEquals(given, secret))
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new BridgeError("Sage.Unauthorized", $"{BridgeRoutes.SecretHeader} does not match the bridge's shared secret"));
                return;
            }

            await next(context);
        });

        app.MapGet("/", () => "Sage Pastel Bridge (stand-in)");
        app.MapGet(BridgeRoutes.Health, () => ledger.Health());
        app.MapGet(BridgeRoutes.Version, () => new VersionResponse
        {
            BridgeVersion = typeof(BridgeHost).Assembly.GetName().Version?.ToString() ?? "0.0.0",
            EvolutionVersion = "in-memory ledger",
            Adapter = string.IsNullOrWhiteSpace(config.Pastel.ReadOnlySqlConnectionString) ? "sdk" : "sql-read+sdk-write",
        });
        app.MapGet(BridgeRoutes.Currencies, () => ledger.Currencies());
        app.MapPut(BridgeRoutes.Receipt, (string soltevikPaymentId, CreateTransactionRequest request) => Answer(ledger.CreateReceipt(soltevikPaymentId, request))).SdkWrite();
        app.MapPost(BridgeRoutes.PostReceipt, (string erpTransactionId) => Answer(ledger.PostReceipt(erpTransactionId))).SdkWrite();
        app.MapGet(BridgeRoutes.ReceiptByPayment, (string soltevikPaymentId) => Answer(ledger.FindByPayment(soltevikPaymentId)));
        app.MapGet(BridgeRoutes.FullReceipt, (string erpTransactionId) => Answer(ledger.FindReceipt(erpTransactionId)));
        app.MapGet(BridgeRoutes.Statement, (string accountNumber, int year, int month, string? currency) =>
            Answer(ledger.Statement(accountNumber, year, month, currency)));
        app.MapPost(BridgeRoutes.StatementsQuery, (StatementsQueryRequest query) => ledger.Statements(query));
        app.MapGet(BridgeRoutes.BillingPeriods, () => ledger.BillingPeriods(null));
        app.MapGet(BridgeRoutes.LatestBillingPeriod, (string? currency) =>
            Answer(ledger.BillingPeriods(currency).FirstOrDefault() is { } p ? p : Fail(404, "Sage.NoBillingPeriod", $"No billing period has entries in '{currency}'")));
        app.MapPost(BridgeRoutes.SettlementJournal, (SettlementJournalRequest request) => Answer(ledger.PostJournal(request))).SdkWrite();
        app.MapGet(BridgeRoutes.SettlementLeg, (string reference, string currency) => Answer(ledger.FindJournalLeg(reference, currency)));
        app.MapCounterLedger(config, seedPath);
        return app;
    }

    /// <summary>A Sage SDK write is refused (403) while the SDK licence is not valid, with 002's verdict wording.</summary>
    internal static RouteHandlerBuilder SdkWrite(this RouteHandlerBuilder route) => route.AddEndpointFilter((context, next) => SageLedger.SdkLicenceValid ? next(context)
        : ValueTask.FromResult<object?>(Results.Json(new BridgeError("Sage.LicenceInvalid", "Receipts cannot be posted: the Sage SDK licence is not valid"), statusCode: 403)));

    internal static Failure Fail(int status, string code, string description) => new(status, new BridgeError(code, description));

    internal static IResult Answer(object result) => result is Failure f
        ? Results.Json(f.Error, statusCode: f.Status)
        : Results.Json(result);
}

/// <summary>A refused call: its HTTP status and error body.</summary>
internal sealed record Failure(int Status, BridgeError Error);
