/*
 * Declares the contract for calls to the e-invoicing platform. A caller trades an activation code
 * for an API token and can read back the identity. It upserts batches of buyers, products, payment
 * providers and account standings. It pages through counter transactions by cursor, reports
 * postings back for single documents and reads one day's counter totals. Every call returns
 * ErrorOr, so failures come back as values instead of exceptions, and every call takes an optional
 * cancellation token.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
// using CalvoRia.SharedKernel.Platform; -- no such namespace: the platform records (PlatformIdentity, ...) live in this one
using ErrorOr;
using Microsoft.Extensions.Configuration;

namespace CalvoRia.Modules.EInvoicing.Platform;

/// <summary>The counter transaction document kinds.</summary>
public static class CounterKinds
{
    /// <summary>
    /// These string labels name the counter document kinds: bill, service, on-account, receipt and
    /// credit note.
    /// </summary>
    public const string Bill = "Bill";
    public const string Service = "Service";
    public const string OnAccount = "OnAccount";
    public const string Receipt = "Receipt";
    public const string CreditNote = "CreditNote";
}

public interface IEInvoicingPlatformClient
{
    /// <summary>Returns the api token.</summary>
    Task<ErrorOr<string>> LoginWithActivationCodeAsync(string activationCode, CancellationToken cancellationToken = default);

    /// <summary>
    /// The optional token lets a caller fetch the identity with a token it holds, such as the one
    /// LoginWithActivationCodeAsync just returned.
    /// </summary>
    Task<ErrorOr<PlatformIdentity>> GetIdentityAsync(string? token = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Each upsert sends a whole read-only list as one batch and yields one UpsertResult for it.
    /// </summary>
    Task<ErrorOr<UpsertResult>> UpsertBuyersAsync(IReadOnlyList<IntegrationBuyer> buyers, CancellationToken cancellationToken = default);
    Task<ErrorOr<UpsertResult>> UpsertProductsAsync(IReadOnlyList<IntegrationProduct> products, CancellationToken cancellationToken = default);
    Task<ErrorOr<UpsertResult>> UpsertPaymentProvidersAsync(IReadOnlyList<IntegrationPaymentProvider> providers, CancellationToken cancellationToken = default);
    Task<ErrorOr<UpsertResult>> UpsertAccountStandingsAsync(IReadOnlyList<IntegrationAccountStanding> standings, CancellationToken cancellationToken = default);

    /// <summary>Returns the transaction documents after <paramref name="cursor"/>.</summary>
    Task<ErrorOr<CounterTransactionPage>> GetCounterTransactionsAsync(string? cursor, int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// The result is fully qualified as ErrorOr.Success. It carries nothing beyond success or the
    /// errors, and the report targets one document by its id.
    /// </summary>
    Task<ErrorOr<ErrorOr.Success>> ReportPostingAsync(string documentId, CounterPostingReport report, CancellationToken cancellationToken = default);

    /// <summary>
    /// DateOnly selects a calendar day with no time of day attached.
    /// </summary>
    Task<ErrorOr<CounterDayTotals>> GetCounterTotalsAsync(DateOnly day, CancellationToken cancellationToken = default);
}
