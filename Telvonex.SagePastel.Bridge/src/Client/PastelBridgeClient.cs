/*
 * Implements each bridge call by choosing a method and a route and then delegating to SendAsync.
 * SendAsync serialises the body as web-default JSON, sends it and folds every outcome into an
 * ErrorOr. Transport failures and timeouts become Failure errors, and a success with a body
 * becomes the value. An error status is mapped by its code, using the bridge's own error code and
 * description when the response body carries them. Routes come from BridgeRoutes, with path values
 * filled in and optional query values escaped.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using ErrorOr;
using Telvonex.SagePastel.Bridge.Contracts;
using Telvonex.SagePastel.Bridge.Contracts.Models;

namespace Telvonex.SagePastel.Bridge.Client;

/// <summary>
/// <see cref="IPastelBridgeClient"/> over HTTP. The caller's <see cref="HttpClient"/> carries the
/// base address (the bridge URL) and the <see cref="BridgeRoutes.SecretHeader"/> default header.
/// </summary>
public sealed class PastelBridgeClient(HttpClient http) : IPastelBridgeClient
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive reading, for both requests and
    /// responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A PUT addressed by the payment id.
    /// </summary>
    public Task<ErrorOr<CreateTransactionResponse>> CreateTransactionAsync(CreateTransactionRequest request, string soltevikPaymentId, CancellationToken cancellationToken = default) =>
        SendAsync<CreateTransactionResponse>(HttpMethod.Put, BridgeRoutes.Fill(BridgeRoutes.Receipt, soltevikPaymentId), request, cancellationToken);

    public Task<ErrorOr<PostTransactionResponse>> PostTransactionAsync(string erpTransactionId, CancellationToken cancellationToken = default) =>
        SendAsync<PostTransactionResponse>(HttpMethod.Post, BridgeRoutes.Fill(BridgeRoutes.PostReceipt, erpTransactionId), null, cancellationToken);

    public Task<ErrorOr<FullTransactionResponse>> FindTransactionBySoltevikIdAsync(string soltevikPaymentId, CancellationToken cancellationToken = default) =>
        SendAsync<FullTransactionResponse>(HttpMethod.Get, BridgeRoutes.Fill(BridgeRoutes.ReceiptByPayment, soltevikPaymentId), null, cancellationToken);

    public Task<ErrorOr<FullTransactionResponse>> GetFullTransactionAsync(string erpTransactionId, CancellationToken cancellationToken = default) =>
        SendAsync<FullTransactionResponse>(HttpMethod.Get, BridgeRoutes.Fill(BridgeRoutes.FullReceipt, erpTransactionId), null, cancellationToken);

    /// <summary>
    /// The query is built by hand, with year and month formatted invariantly. Currency is appended
    /// with '&amp;' only when it is given, and a blank currency leaves just year and month.
    /// </summary>
    public Task<ErrorOr<StatementResponse>> GenerateStatementAsync(string accountNumber, int periodYear, int periodMonth, string? currency, CancellationToken cancellationToken = default) =>
        SendAsync<StatementResponse>(HttpMethod.Get,
            BridgeRoutes.Fill(BridgeRoutes.Statement, accountNumber)
                + string.Create(CultureInfo.InvariantCulture, $"?year={periodYear}&month={periodMonth}") + Query("&currency", currency),
            null, cancellationToken);

    public Task<ErrorOr<StatementsResponse>> GetStatementsAsync(StatementsQueryRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<StatementsResponse>(HttpMethod.Post, BridgeRoutes.StatementsQuery, request, cancellationToken);

    public Task<ErrorOr<List<BillingPeriod>>> GetBillingPeriodsAsync(CancellationToken cancellationToken = default) =>
        SendAsync<List<BillingPeriod>>(HttpMethod.Get, BridgeRoutes.BillingPeriods, null, cancellationToken);

    /// <summary>
    /// Here currency is the only query value, so it starts with '?'.
    /// </summary>
    public Task<ErrorOr<BillingPeriod>> GetLatestBillingPeriodAsync(string? currency, CancellationToken cancellationToken = default) =>
        SendAsync<BillingPeriod>(HttpMethod.Get, BridgeRoutes.LatestBillingPeriod + Query("?currency", currency), null, cancellationToken);

    public Task<ErrorOr<List<string>>> GetCurrenciesAsync(CancellationToken cancellationToken = default) =>
        SendAsync<List<string>>(HttpMethod.Get, BridgeRoutes.Currencies, null, cancellationToken);

    public Task<ErrorOr<SettlementJournalResponse>> PostSettlementJournalAsync(SettlementJournalRequest request, CancellationToken cancellationToken = default) =>
        SendAsync<SettlementJournalResponse>(HttpMethod.Post, BridgeRoutes.SettlementJournal, request, cancellationToken);

    /// <summary>
    /// Reference goes into the path and currency into the query string.
    /// </summary>
    public Task<ErrorOr<SettlementJournalLegResult>> FindSettlementLegAsync(string reference, string currency, CancellationToken cancellationToken = default) =>
        SendAsync<SettlementJournalLegResult>(HttpMethod.Get, BridgeRoutes.Fill(BridgeRoutes.SettlementLeg, reference) + Query("?currency", currency), null, cancellationToken);

    public Task<ErrorOr<HealthResponse>> GetHealthAsync(CancellationToken cancellationToken = default) =>
        SendAsync<HealthResponse>(HttpMethod.Get, BridgeRoutes.Health, null, cancellationToken);

    public Task<ErrorOr<VersionResponse>> GetVersionAsync(CancellationToken cancellationToken = default) =>
        SendAsync<VersionResponse>(HttpMethod.Get, BridgeRoutes.Version, null, cancellationToken);

    /// <summary>
    /// Returns an empty string for null or whitespace, so the parameter is left out entirely.
    /// Otherwise it gives name=escaped value, so ("?currency", "US D") gives "?currency=US%20D".
    /// </summary>
    private static string Query(string name, string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : $"{name}={Uri.EscapeDataString(value)}";

    /// <summary>Routes are relative (no leading slash) so a base URL with a path keeps it.</summary>
    public async Task<ErrorOr<T>> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken ct)
    {
        // A leading slash would make the route resolve from the host root and drop any path in the
        // base address.
        using var message = new HttpRequestMessage(method, route.TrimStart('/'));
        // Serialising the runtime type means the properties of a derived body are included.
        if (body is not null)
            message.Content = JsonContent.Create(body, body.GetType(), options: Json);

        HttpResponseMessage response;
        try
        {
            // When HttpClient's own timeout fires, it surfaces as TaskCanceledException while the
            // caller's token is not cancelled. That case becomes Sage.Timeout below, while a
            // cancellation by the caller propagates.
            response = await http.SendAsync(message, ct).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            // Covers failures such as an unresolved host or a refused connection, and names the
            // base address in the message.
            return Error.Failure("Sage.Unreachable", $"The bridge at {http.BaseAddress} cannot be reached: {ex.Message}");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // The timeout is shown in whole seconds, so a 100 s timeout reads "100 s".
            return Error.Failure("Sage.Timeout", $"The bridge at {http.BaseAddress} did not answer within {http.Timeout.TotalSeconds:0} s");
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                // A JSON null body becomes Sage.EmptyAnswer. Malformed JSON in a success response
                // throws to the caller.
                var value = await response.Content.ReadFromJsonAsync<T>(Json, ct).ConfigureAwait(false);
                return value is null
                    ? Error.Unexpected("Sage.EmptyAnswer", $"The bridge answered {route} with no body")
                    : value;
            }

            BridgeError? error = null;
            // The error body is optional. Unparsable or non-JSON content leaves error null, and
            // the description then falls back to the status code, reason phrase and route.
            try { error = await response.Content.ReadFromJsonAsync<BridgeError>(Json, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is JsonException or NotSupportedException) { }

            var description = error?.Description ?? $"The bridge answered {(int)response.StatusCode} {response.ReasonPhrase} to {route}";
            // 401 always uses Sage.Unauthorized and ignores the bridge's code, while other
            // statuses keep the bridge's code when it sends one. Both 400 and 422 become
            // Validation, and any other status, including 5xx, becomes Failure.
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => Error.Unauthorized("Sage.Unauthorized", description),
                HttpStatusCode.NotFound => Error.NotFound(error?.Code ?? "Sage.NotFound", description),
                HttpStatusCode.Conflict => Error.Conflict(error?.Code ?? "Sage.Conflict", description),
                HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => Error.Validation(error?.Code ?? "Sage.Rejected", description),
                _ => Error.Failure(error?.Code ?? "Sage.BridgeError", description),
            };
        }
    }
}
