// Stand-in for the outside e-invoicing platform's HTTP API (the nine calls CalvoRia.Modules.EInvoicing's EInvoicingPlatformClient makes),
// plus a few /admin calls that play the platform's own side (companies and their activation codes, documents the
// counters fiscalise, revoking tokens). Everything is kept in memory (PlatformStore) and computed from what was sent.
using System.Globalization;
using System.Text.Json.Nodes;

namespace EInvoicingPlatform;

public static class PlatformServer
{
    private static readonly Dictionary<string, string> BatchKeys = new()
    {
        ["buyers"] = "account_no",
        ["products"] = "external_code",
        ["payment-providers"] = "code",
        ["account-standings"] = "account_no",
    };

    private static readonly string[] PostingStatuses = ["Posted", "Held", "NeedsAttention"];

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var store = new PlatformStore();
        foreach (var company in builder.Configuration.GetSection("Platform:Companies").Get<List<PlatformCompany>>() ?? [])
            store.AddCompany(company);
        builder.Services.AddSingleton(store);

        var app = builder.Build();
        var api = app.MapGroup("/api");

        api.MapPost("/public/login/activation-code", (JsonObject body) =>
        {
            var code = body["activationCode"]?.GetValue<string>()?.Trim();
            var token = string.IsNullOrEmpty(code) ? null : store.Login(code);
            return token is null
                ? Refuse(StatusCodes.Status422UnprocessableEntity, "The activation code is not valid.")
                : Results.Json(new JsonObject { ["token"] = token });
        });

        api.MapGet("/user", (HttpRequest request) => Authorized(store, request, company => Results.Json(new JsonObject
        {
            ["user"] = new JsonObject { ["id"] = "usr-" + company.Id, ["email"] = company.Email },
            ["company"] = new JsonObject
            {
                ["id"] = company.Id, ["legalName"] = company.LegalName, ["tradeName"] = company.TradeName, ["tin"] = company.Tin,
            },
        })));

        api.MapPut("/integration/{kind}", (string kind, JsonObject body, HttpRequest request) => Authorized(store, request, company =>
        {
            if (!BatchKeys.TryGetValue(kind, out var keyField))
                return Refuse(StatusCodes.Status404NotFound, $"No integration endpoint '{kind}'.");
            if (body["items"] is not JsonArray items)
                return Refuse(StatusCodes.Status400BadRequest, "The body needs an 'items' array.");
            for (var i = 0; i < items.Count; i++)
            {
                if (items[i] is not JsonObject item || string.IsNullOrWhiteSpace(item[keyField]?.GetValue<string>()))
                    return Refuse(StatusCodes.Status422UnprocessableEntity, $"items[{i}] has no {keyField}.");
            }

            var upserted = store.Upsert(company.Id, kind, keyField, items.Select(n => (JsonObject)n!.DeepClone()).ToList());
            return Results.Json(new JsonObject { ["upserted"] = upserted });
        }));

        api.MapGet("/integration/counter-transactions", (int? limit, string? after, HttpRequest request) => Authorized(store, request, company =>
        {
            if (limit is null or < 1 or > 500)
                return Refuse(StatusCodes.Status400BadRequest, "limit must be 1..500.");
            long from = 0;
            if (!string.IsNullOrEmpty(after) && !long.TryParse(after, NumberStyles.None, CultureInfo.InvariantCulture, out from))
                return Refuse(StatusCodes.Status400BadRequest, "Unknown cursor.");

            var (docs, more) = store.Page(company.Id, from, limit.Value);
            return Results.Json(new JsonObject
            {
                ["items"] = new JsonArray(docs.Select(d => d.Body.DeepClone()).ToArray()),
                ["next_cursor"] = docs.Count == 0 ? after : docs[^1].Seq.ToString(CultureInfo.InvariantCulture),
                ["has_more"] = more,
            });
        }));

        api.MapPost("/integration/counter-transactions/{id}/posting", (string id, JsonObject body, HttpRequest request) => Authorized(store, request, company =>
        {
            var status = body["status"]?.GetValue<string>();
            if (status is null || !PostingStatuses.Contains(status))
                return Refuse(StatusCodes.Status422UnprocessableEntity, $"status must be one of {string.Join(", ", PostingStatuses)}.");
            return store.RecordPosting(company.Id, id, (JsonObject)body.DeepClone())
                ? Results.Json(new JsonObject { ["ok"] = true })
                : Refuse(StatusCodes.Status404NotFound, $"No counter transaction '{id}'.");
        }));

        api.MapGet("/integration/counter-totals", (string? date, HttpRequest request) => Authorized(store, request, company =>
        {
            if (!DateOnly.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                return Refuse(StatusCodes.Status400BadRequest, "date must be yyyy-MM-dd.");
            var totals = store.Totals(company.Id, day).Select(t => (JsonNode)new JsonObject
            {
                ["provider"] = t.Provider, ["currency"] = t.Currency, ["net_amount"] = t.Net, ["documents"] = t.Documents,
            });
            return Results.Json(new JsonObject { ["date"] = date, ["totals"] = new JsonArray(totals.ToArray()) });
        }));

        // The platform's own side, which the module never calls.
        var admin = app.MapGroup("/admin");
        admin.MapPost("/companies", (PlatformCompany company) => { store.AddCompany(company); return Results.Ok(); });
        admin.MapPost("/companies/{id}/revoke-tokens", (string id) => Results.Json(new JsonObject { ["revoked"] = store.RevokeTokens(id) }));
        admin.MapPost("/companies/{id}/counter-transactions", (string id, JsonObject document) =>
        {
            var docId = document["id"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(docId) || string.IsNullOrWhiteSpace(document["document_no"]?.GetValue<string>()))
                return Refuse(StatusCodes.Status422UnprocessableEntity, "A document needs an id and a document_no.");
            var seq = store.AddDocument(id, docId, document);
            return seq is null
                ? Refuse(StatusCodes.Status409Conflict, $"Document '{docId}' exists already or company '{id}' is unknown.")
                : Results.Json(new JsonObject { ["seq"] = seq });
        });
        admin.MapGet("/companies/{id}", (string id) => store.Dump(id) is { } dump ? Results.Json(dump) : Results.NotFound());

        return app;
    }

    private static IResult Authorized(PlatformStore store, HttpRequest request, Func<PlatformCompany, IResult> action)
    {
        var header = request.Headers.Authorization.ToString();
        var company = header.StartsWith("Bearer ", StringComparison.Ordinal) ? store.CompanyForToken(header["Bearer ".Length..].Trim()) : null;
        return company is null ? Refuse(StatusCodes.Status401Unauthorized, "The token is unknown or revoked.") : action(company);
    }

    private static IResult Refuse(int status, string message) =>
        Results.Json(new JsonObject { ["message"] = message }, statusCode: status);
}
