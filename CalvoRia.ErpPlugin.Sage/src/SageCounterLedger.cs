using System.Runtime.CompilerServices;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Telvonex.SagePastel.Bridge.Client;
using Telvonex.SagePastel.Bridge.Contracts;

namespace CalvoRia.ErpPlugin.Sage;

/// <summary>
/// <see cref="IErpCounterLedger"/> against the Pastel bridge's counter routes (<see cref="CounterLedgerRoutes"/>), sent
/// through the plug-in's bridge HttpClient (the one configured for <see cref="IPastelBridgeClient"/>: bridge URL,
/// X-Bridge-Secret, timeout, retries) by <see cref="PastelBridgeClient.SendAsync{T}"/>: an unreachable bridge or a
/// timeout is a Failure (retried by the counter job). The bridge resolves receipt routes, service tax classes and rates
/// from its own configuration; its refusals keep their codes (e.g. <c>Sage.RateMissing</c>), so the counter job can tell a retryable
/// one from a document that needs attention.
/// </summary>
public sealed class SageCounterLedger(IHttpClientFactory httpClients) : IErpCounterLedger
{
    private const int DebtorPageSize = 500;
    private readonly PastelBridgeClient _bridge = new(httpClients.CreateClient(nameof(IPastelBridgeClient)));

    /// <summary>Pages through the debtors in account order; a refused page ends the stream with an exception.</summary>
    public async IAsyncEnumerable<ErpCounterDebtorDto> GetDebtorsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        string? after = null;
        do
        {
            var page = await _bridge.SendAsync<DebtorPage>(HttpMethod.Get,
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
        var services = await _bridge.SendAsync<List<ErpCounterServiceDto>>(HttpMethod.Get, CounterLedgerRoutes.Services, null, cancellationToken).ConfigureAwait(false);
        return services.IsError ? services.Errors : services.Value;
    }

    public async Task<ErrorOr<IReadOnlyList<ErpCounterRouteDto>>> GetRoutesAsync(CancellationToken cancellationToken = default)
    {
        var routes = await _bridge.SendAsync<List<ErpCounterRouteDto>>(HttpMethod.Get, CounterLedgerRoutes.Routes, null, cancellationToken).ConfigureAwait(false);
        return routes.IsError ? routes.Errors : routes.Value;
    }

    public Task<ErrorOr<ErpAccountStandingDto>> GetAccountStandingAsync(string accountNumber, string currency, CancellationToken cancellationToken = default) =>
        _bridge.SendAsync<ErpAccountStandingDto>(HttpMethod.Get,
            BridgeRoutes.Fill(CounterLedgerRoutes.Standing, accountNumber) + Query("?currency", currency), null, cancellationToken);

    public Task<ErrorOr<ErpChangedAccountsDto>> GetChangedAccountsAsync(string? cursor, CancellationToken cancellationToken = default) =>
        _bridge.SendAsync<ErpChangedAccountsDto>(HttpMethod.Get, CounterLedgerRoutes.Changes + Query("?cursor", cursor), null, cancellationToken);

    public Task<ErrorOr<ErpCounterPostingResultDto>> PostAsync(ErpCounterPostingDto posting, CancellationToken cancellationToken = default) =>
        _bridge.SendAsync<ErpCounterPostingResultDto>(HttpMethod.Post, CounterLedgerRoutes.Postings, posting, cancellationToken);

    public Task<ErrorOr<ErpCounterPostingRecordDto>> FindAsync(string reference, CancellationToken cancellationToken = default) =>
        _bridge.SendAsync<ErpCounterPostingRecordDto>(HttpMethod.Get, BridgeRoutes.Fill(CounterLedgerRoutes.Posting, reference), null, cancellationToken);

    private static string Query(string name, string? value) =>
        string.IsNullOrWhiteSpace(value) ? string.Empty : $"{name}={Uri.EscapeDataString(value)}";

    private sealed record DebtorPage(List<ErpCounterDebtorDto> Items, string? NextAfter);
}
