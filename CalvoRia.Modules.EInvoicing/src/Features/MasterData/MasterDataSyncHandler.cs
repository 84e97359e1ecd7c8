/*
 * Syncs ERP master data to the platform: checks the module is linked, resolves the active ERP's
 * counter ledger, then reads routes, billing codes and debtors in that order and maps each to a
 * platform contract. Each list goes to PlatformPusher along with a key selector, a second
 * selector, a factory that builds an inactive record from a bare key, and the matching platform
 * upsert method. The first ledger or push error ends the run and returns those errors; pushes
 * already made are not undone here. Notes from the builders and one PushOutcome per entity form
 * the MasterDataRunResult, which is stored in sync state and logged.
 */
using System.Runtime.CompilerServices;

using CalvoRia.Modules.EInvoicing.Configuration;
using CalvoRia.Modules.EInvoicing.Platform;
using CalvoRia.Modules.EInvoicing.Services;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;

using ErrorOr;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.EInvoicing.Features.MasterData;

/// <summary>The <c>master-data</c> job: push the ERP's payment providers, products and buyers to the
/// platform so the counter can resolve them.</summary>
public sealed class MasterDataSyncHandler(
    CounterLedgerResolver ledgers,
    IEInvoicingPlatformClient platform,
    PlatformPusher pusher,
    SyncStateStore state,
    IOptionsMonitor<EInvoicingOptions> options,
    ILogger<MasterDataSyncHandler> logger)
{
    /// <summary>The VAT class that marks a billing code with no reviewed class.</summary>
    public const string Unclassified = "Unclassified";

    private readonly CounterLedgerResolver _ledgers = ledgers;
    private readonly IEInvoicingPlatformClient _platform = platform;
    private readonly PlatformPusher _pusher = pusher;
    private readonly SyncStateStore _state = state;
    private readonly IOptionsMonitor<EInvoicingOptions> _options = options;
    private readonly ILogger<MasterDataSyncHandler> _logger = logger;

    /// <summary>Reads the ledger, pushes each entity, records the run.</summary>
    public async Task<ErrorOr<MasterDataRunResult>> RunAsync(CancellationToken cancellationToken = default)
    {
        // Checked first, so an unlinked module fails without reading the ERP.
        if (!_options.CurrentValue.IsLinked)
        {
            return PlatformErrors.NotLinkedError();
        }

        // A null ledger means the active ERP provider has no counter ledger; the error names that
        // provider.
        var ledger = _ledgers.Resolve();

        if (ledger is null)
        {
            return Error.Failure(
                "EInvoicing.NoErpSupport",
                $"The active ERP provider ('{_ledgers.ActiveProvider}') has no counter ledger, so there is nothing to supply the platform with.");
        }

        // Shared by BuildProviders and BuildProducts, which append to it; the notes end up in the
        // run result.
        var notes = new List<string>();
        var outcomes = new List<PushOutcome>();

        // Nothing is pushed until routes load, and a route error stops the run before services or
        // debtors are read.
        var routes = await ledger.GetRoutesAsync(cancellationToken).ConfigureAwait(false);

        if (routes.IsError)
        {
            return routes.Errors;
        }

        // Keys of the Providers map are matched against trimmed, upper-cased route provider codes.
        var providers = BuildProviders(routes.Value, _options.CurrentValue.Providers, notes);
        // Providers have no second dimension, so that selector returns an empty string; the
        // factory yields an inactive "Other" provider with empty dimension lists.
        var pushedProviders = await _pusher.PushAsync(
            "provider",
            "payment-providers",
            providers,
            p => p.Code,
            _ => string.Empty,
            code => new IntegrationPaymentProvider(code, code, "Other", [], [], [], false),
            _platform.UpsertPaymentProvidersAsync,
            cancellationToken).ConfigureAwait(false);

        if (pushedProviders.IsError)
        {
            return pushedProviders.Errors;
        }

        outcomes.Add(pushedProviders.Value);

        var services = await ledger.GetServicesAsync(cancellationToken).ConfigureAwait(false);

        if (services.IsError)
        {
            return services.Errors;
        }

        var products = BuildProducts(services.Value, notes);
        // Products use the fund as their second value; the factory yields an inactive product
        // marked Unclassified with a zero rate.
        var pushedProducts = await _pusher.PushAsync(
            "product",
            "products",
            products,
            p => p.ExternalCode,
            p => p.Fund,
            code => new IntegrationProduct(code, code, string.Empty, Unclassified, 0m, false),
            _platform.UpsertProductsAsync,
            cancellationToken).ConfigureAwait(false);

        if (pushedProducts.IsError)
        {
            return pushedProducts.Errors;
        }

        outcomes.Add(pushedProducts.Value);

        var buyers = new List<IntegrationBuyer>();

        // Debtors are streamed but collected in full, because the pusher takes the whole list at
        // once.
        await foreach (var debtor in ledger.GetDebtorsAsync(cancellationToken).ConfigureAwait(false))
        {
            buyers.Add(ToBuyer(debtor));
        }

        // Buyers are keyed by account number with currency as the second value.
        var pushedBuyers = await _pusher.PushAsync(
            "buyer",
            "buyers",
            buyers,
            b => b.AccountNo,
            b => b.Currency,
            account => new IntegrationBuyer(account, account, string.Empty, string.Empty, null, null, null, false, false),
            _platform.UpsertBuyersAsync,
            cancellationToken).ConfigureAwait(false);

        if (pushedBuyers.IsError)
        {
            return pushedBuyers.Errors;
        }

        outcomes.Add(pushedBuyers.Value);

        var result = new MasterDataRunResult(outcomes, notes);

        // Overwrites the previous run's text under the same state key.
        await _state.SetAsync("last-run:master-data", result.ToString(), cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("E-invoicing master data: {Result}", result);

        return result;
    }

    /// <summary>One <c>IntegrationPaymentProvider</c> per route provider that has a configured FDMS money type.</summary>
    /// <remarks>A route provider with no money type is not offered, and the run says so; a configured provider
    /// with no receipt route in the ERP is noted as well.</remarks>
    internal static List<IntegrationPaymentProvider> BuildProviders(
        IReadOnlyList<ErpCounterRouteDto> routes,
        IReadOnlyDictionary<string, ProviderOptions> configured,
        List<string> notes)
    {
        var providers = new List<IntegrationPaymentProvider>();

        // Blank providers are dropped, and providers are grouped case- and space-insensitively.
        // For example, "ecocash" and " EcoCash " both fall under "ECOCASH". Ordinal ordering keeps
        // the output order stable between runs.
        foreach (var route in routes
                     .Where(r => !string.IsNullOrWhiteSpace(r.Provider))
                     .GroupBy(r => r.Provider.Trim().ToUpperInvariant())
                     .OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            // The upper-cased key finds an entry only if the configured key is upper-case or the
            // dictionary ignores case.
            configured.TryGetValue(route.Key, out var settings);
            // A missing entry passes null here; whenever Normalize yields null, the route is
            // skipped with a note.
            var moneyType = FdmsMoneyTypes.Normalize(settings?.MoneyType);

            if (moneyType is null)
            {
                notes.Add(
                    $"Provider {route.Key} has a receipt route but no FDMS money type " +
                    $"(EInvoicing:Providers:{route.Key}:MoneyType = {string.Join("/", FdmsMoneyTypes.All)}); not offered at the counter.");
                continue;
            }

            // The display name falls back to the upper-cased code when no name is configured.
            providers.Add(new IntegrationPaymentProvider(
                route.Key,
                string.IsNullOrWhiteSpace(settings!.Name) ? route.Key : settings.Name.Trim(),
                moneyType,
                Dimension(route.Select(r => r.Currency)),
                Dimension(route.Select(r => r.Fund)),
                Dimension(route.Select(r => r.Location)),
                IsActive: true));
        }

        // Used with the route check below, so a configured provider that has a route but lacked a
        // money type is not noted a second time.
        var routed = providers.Select(p => p.Code).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A configured key is reported only if no route's provider matches it case-insensitively
        // after trimming.
        foreach (var code in configured.Keys.Where(k => !routed.Contains(k) && !routes.Any(r =>
                     string.Equals(r.Provider?.Trim(), k, StringComparison.OrdinalIgnoreCase))))
        {
            // Upper-cased so the note matches the codes used in the other provider note.
            notes.Add($"Provider {code.ToUpperInvariant()} is configured but has no receipt route in the ERP; not offered at the counter.");
        }

        return providers;
    }

    /// <summary>One <c>IntegrationProduct</c> per billing code. Codes with no reviewed VAT class are withheld
    /// from the push, and the run notes how many.</summary>
    internal static List<IntegrationProduct> BuildProducts(
        IReadOnlyList<ErpCounterServiceDto> services,
        List<string> notes)
    {
        // Uses the same test as the filter below, so the count equals the number withheld. For
        // example, with 10 services of which 3 are blank or "unclassified" in any case, the note
        // says 3 and 7 products are returned.
        var unclassified = services.Count(s => string.Equals(s.TaxClass, Unclassified, StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(s.TaxClass));

        if (unclassified > 0)
        {
            notes.Add($"{unclassified} billing code(s) have no reviewed VAT class (Pastel.Tax.ServiceTaxClasses) and are not offered for sale.");
        }

        // TaxClass is known to be non-blank here, which is what the null-forgiving operator relies
        // on.
        return services
            .Where(s => !string.IsNullOrWhiteSpace(s.TaxClass) && !string.Equals(s.TaxClass, Unclassified, StringComparison.OrdinalIgnoreCase))
            .Select(s => new IntegrationProduct(
                s.Code.Trim(),
                string.IsNullOrWhiteSpace(s.Description) ? s.Code.Trim() : s.Description.Trim(),
                s.Fund,
                s.TaxClass!,
                s.TaxRatePercent,
                IsActive: true))
            .ToList();
    }

    /// <summary>Project an ERP debtor onto the platform's buyer contract. Keyed on the FULL account number.</summary>
    internal static IntegrationBuyer ToBuyer(ErpCounterDebtorDto d)
    {
        // Account number and currency are trimmed and currency upper-cased. Blank tax number,
        // email and phone become null rather than empty strings.
        return new IntegrationBuyer(
            AccountNo: d.AccountNumber.Trim(),
            Name: string.IsNullOrWhiteSpace(d.Name) ? d.AccountNumber.Trim() : d.Name.Trim(),
            Currency: d.CurrencyCode.Trim().ToUpperInvariant(),
            Fund: d.Fund,
            Tin: string.IsNullOrWhiteSpace(d.TaxNumber) ? null : d.TaxNumber.Trim(),
            Email: string.IsNullOrWhiteSpace(d.Email) ? null : d.Email.Trim(),
            Phone: string.IsNullOrWhiteSpace(d.Telephone) ? null : d.Telephone.Trim(),
            BalanceForward: d.IsBalanceForward,
            IsActive: true);
    }

    /// <summary>A dimension list for the platform, with <c>"*"</c> standing alone when any row is blank.</summary>
    private static IReadOnlyList<string> Dimension(IEnumerable<string> values)
    {
        // Null becomes an empty string before trimming. For example, ["usd", " ZWG", "USD"] gives
        // ["USD", "ZWG"], while ["USD", ""] gives ["*"] because the blank row means any value.
        var normalised = values.Select(v => (v ?? string.Empty).Trim().ToUpperInvariant()).ToList();

        return normalised.Any(v => v.Length == 0)
            ? ["*"]
            : normalised.Distinct().Order(StringComparer.Ordinal).ToList();
    }
}

/// <summary>What one entity's push did, for the worker log.</summary>
/// <remarks><c>NotAvailable</c> is set when the platform has no endpoint for this entity.</remarks>
public sealed record PushOutcome(string Kind, int Sent, int Deactivated, int Unchanged, string? NotAvailable)
{
    /// <summary>
    /// When NotAvailable is set, its reason replaces the counts in the text.
    /// </summary>
    public override string ToString() => NotAvailable is null
        ? $"{Kind}: {Sent} sent, {Deactivated} deactivated, {Unchanged} unchanged"
        : $"{Kind}: platform endpoint not available ({NotAvailable})";
}
