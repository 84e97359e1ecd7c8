// Stand-in for the Soltevik platform REST API: the HTTP routes over the in-memory Platform.
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace SoltevikPlatform;

public static class SoltevikPlatformServer
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<Platform>();
        var app = builder.Build();
        var platform = app.Services.GetRequiredService<Platform>();

        app.MapPost("/connect/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var token = platform.IssueToken(form["grant_type"], form["client_id"], form["client_secret"]);
            return token is null
                ? Results.Json(new { error = "invalid_client" }, statusCode: 401)
                : Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600, scope = form["scope"].ToString() });
        });

        // Every api/ route needs a token from /connect/token.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? "";
            var header = context.Request.Headers.Authorization.ToString();
            if (path.StartsWith("/api/") && !platform.IsValidToken(header.StartsWith("Bearer ") ? header[7..] : null))
            {
                context.Response.StatusCode = 401;
                return;
            }

            await next();
        });

        var api = app.MapGroup("/api/v1");
        api.MapGet("/payments", (Guid? after) => platform.PaymentsAfter(after));
        api.MapGet("/payments/reversals", (Guid? after) => platform.ReversalsAfter(after));
        api.MapPost("/payments/fiscalization", ([FromHeader(Name = "Idempotency-Key")] string? key, FiscalUpdate update) => Answer(platform.Fiscalise(key, update)));
        api.MapPost("/payments/erp-posting", (ErpPosting posting) => Answer(platform.RecordPosting(posting)));
        api.MapPost("/payments/erp-failure", (ErpFailure failure) => Answer(platform.RecordFailure(failure)));
        api.MapPost("/bills", (Bill bill) => Answer(platform.SubmitBill(bill)));
        api.MapPost("/bills/bulk", (BulkBills request) => platform.SubmitBills(request));
        api.MapPost("/accounts/bulk", (BulkAccounts request) => Answer(platform.StageAccounts(request)));
        api.MapPost("/accounts/finalize", (FinalizeAccounts request) => Answer(platform.FinalizeAccounts(request.SyncGeneration)));
        api.MapPost("/rates", (BulkRates request) => new { staged = platform.StageRates(request.Rates) });
        api.MapGet("/settlements", (Guid? after) => platform.SettlementsAfter(after));
        api.MapPost("/tax-invoices", (JsonElement invoice) => platform.Record("tax-invoice", invoice));
        api.MapPost("/cashup", (JsonElement reconciliation) => platform.Record("cashup", reconciliation));
        api.MapPost("/instances/{instanceId}/sync/status", (string instanceId, JsonElement report) => platform.ReportStatus(instanceId, report));
        api.MapGet("/instances/{instanceId}/sync/capabilities", (string instanceId) => platform.CapabilitiesOf(instanceId));
        api.MapGet("/instances/{instanceId}/sync/update-manifest", (string instanceId, string? currentVersion, string? channel) =>
            platform.ManifestFor(currentVersion, channel));
        app.MapGet("/api/app/tenant-config", () => platform.TenantConfig());

        app.MapPost("/admin/payments", (NewPayment payment) => platform.AddPayment(payment));
        app.MapPost("/admin/reversals", (NewReversal reversal) => Answer(platform.AddReversal(reversal)));
        app.MapPost("/admin/settlements", (NewSettlement settlement) => platform.AddSettlement(settlement));
        return app;
    }

    /// <summary>A null problem is 200 with the value; otherwise the problem's status and message.</summary>
    private static IResult Answer((int Status, string Message)? problem, object? value = null)
        => problem is { } p ? Results.Json(new { message = p.Message }, statusCode: p.Status) : Results.Ok(value ?? new { ok = true });

    private static IResult Answer<T>((T? Value, (int Status, string Message)? Problem) result)
        => result.Problem is null ? Results.Ok(result.Value) : Answer(result.Problem);
}
