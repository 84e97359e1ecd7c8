using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Telvonex.SagePastel.Bridge.Client;
using Telvonex.SagePastel.Bridge.Contracts;

namespace CalvoRia.ErpPlugin.Sage;

/// <summary>
/// <see cref="IErpCounterLedger"/> against the Pastel bridge's counter routes (<see cref="CounterLedgerRoutes"/>), sent
/// through the plug-in's bridge HttpClient (the one configured for <see cref="IPastelBridgeClient"/>: bridge URL,
/// X-Bridge-Secret, timeout, retries). The bridge resolves receipt routes, service tax classes and rates from its own
/// configuration; its refusals keep their codes (e.g. <c>Sage.RateMissing</c>), so the counter job can tell a retryable
/// one from a document that needs attention.
/// </summary>
public sealed class SageCounterLedger(IHttpClientFactory httpClients) : IErpCounterLedger
{
    private const int DebtorPageSize = 500;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = httpClients.CreateClient(nameof(IPastelBridgeClient));

    /// <summary>Pages through the debtors in account order; a refused page ends the stream with an exception.</summary>
    public async IAsyncEnumerable<ErpCounterDebtorDto> GetDebtorsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        string? after = null;
        do
        {
            var page = await SendAsync<DebtorPage>(HttpMethod.Get,
                $"{CounterLedgerRoutes.Debtors}?limit={DebtorPageSize}{Query("&after", after)}", null, cancellationToken).ConfigureAwait(false);
            if (page.IsError)
                throw new InvalidOperationException($"Sage debtors could not be read: {page.FirstError.Description}");

            foreach (var debtor in page.Value.Items)
                yield return debtor;
            after = page.Value.NextAfter;
        }
        while (!string.IsNullOrEmpty(after));
    }

    public async Task<ErrorOr<IReadOnlyList<ErpCounterServiceDto>>> GetServicesAsync(CancellationToken cancellationToken = default)
    {
        var services = await SendAsync<List<ErpCounterServiceDto>>(HttpMethod.Get, CounterLedgerRoutes.Services, null, cancellationToken).ConfigureAwait(false);
        return services.IsError ? services.Errors : services.Value;
    }

    public async Task<ErrorOr<IReadOnlyList<ErpCounterRouteDto>>> GetRoutesAsync(CancellationToken cancellationToken = default)
    {
        var routes = await SendAsync<List<ErpCounterRouteDto>>(HttpMethod.Get, CounterLedgerRoutes.Routes, null, cancellationToken).ConfigureAwait(false);
        return routes.IsError ? routes.Errors : routes.Value;
    }

    public Task<ErrorOr<ErpAccountStandingDto>> GetAccountStandingAsync(string accountNumber, string currency, CancellationToken cancellationToken = default) =>
        SendAsync<ErpAccountStandingDto>(HttpMethod.Get,
            BridgeRoutes.Fill(CounterLedgerRoutes.Standing, accountNumber) + Query("?currency", currency), null, cancellationToken);

    public Task<ErrorOr<ErpChangedAccountsDto>> GetChangedAccountsAsync(string? cursor, CancellationToken cancellationToken = default) =>
        SendAsync<ErpChangedAccountsDto>(HttpMethod.Get, CounterLedgerRoutes.Changes + Query("?cursor", cursor), null, cancellationToken);

    public Task<ErrorOr<ErpCounterPostingResultDto>> PostAsync(ErpCounterPostingDto posting, CancellationToken cancellationToken = default) =>
        SendAsync<ErpCounterPostingResultDto>(HttpMethod.Post, CounterLedgerRoutes.Postings, posting, cancellationToken);

    public Task<ErrorOr<ErpCounterPostingRecordDto>> FindAsync(string reference, CancellationToken cancellationToken = default) =>
        SendAsync<ErpCounterPostingRecordDto>(HttpMethod.Get, BridgeRoutes.Fill(CounterLedgerRoutes.Posting, reference), null, cancellationToken);

    private static string Query(string name, string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : $"{name}={Uri.EscapeDataString(value)}";

    /// <summary>An unreachable bridge is a Failure (retried by the counter job); a refusal keeps the bridge's code.</summary>
    private async Task<ErrorOr<T>> SendAsync<T>(HttpMethod method, string route, object? body, CancellationToken cancellationToken)
    {
        using var message = new HttpRequestMessage(method, route.TrimStart('/'));
        if (body is not null)
            message.Content = JsonContent.Create(body, body.GetType(), options: Json);

        HttpResponseMessage response;
        try
        {
            response = await _http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        }
        catch (HttpRequestException ex)
        {
            return Error.Failure("Sage.Unreachable", $"The bridge at {_http.BaseAddress} cannot be reached: {ex.Message}");
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                var value = await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false);
                return value is null ? Error.Unexpected("Sage.EmptyAnswer", $"The bridge answered {route} with no body") : value;
            }

            BridgeError? error = null;
            try { error = await response.Content.ReadFromJsonAsync<BridgeError>(Json, cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is JsonException or NotSupportedException) { }

            var description = error?.Description ?? $"The bridge answered {(int)response.StatusCode} to {route}";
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

    private sealed record DebtorPage(List<ErpCounterDebtorDto> Items, string? NextAfter);
}
