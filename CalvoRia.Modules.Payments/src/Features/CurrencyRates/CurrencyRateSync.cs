/*
 * Reads every currency rate from the active ERP feed, maps each to a submission record and submits
 * them to the staging service in chunks, adding up the counts the service reports as staged. The
 * adapter forwards each read to whichever feed ActiveErpFeed resolves from the service provider.
 * The unsupported feed throws on every read, and the handler turns that into a failure result.
 */
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.Payments.Features.CurrencyRates;

/// <summary>Sends the ERP's currency rates to Soltevik's staging in chunks of <c>CurrencyRateSync:ChunkSize</c>.</summary>
public class CurrencyRateSyncHandler(
    IErpCurrencyRateFeed feed,
    ISoltevikService soltevikService,
    IOptionsMonitor<CurrencyRateSyncSettings> settings,
    ILogger<CurrencyRateSyncHandler> logger)
{
    /// <summary>
    /// Returns either the staged total or the errors of the first chunk that fails. Chunks
    /// submitted before that failure are not undone here.
    /// </summary>
    public async Task<ErrorOr<int>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        IReadOnlyList<ErpCurrencyRateDto> rates;
        try
        {
            rates = await feed.GetCurrencyRatesAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A cancellation is rethrown. Any other exception from the feed, including the
            // unsupported feed's NotSupportedException, becomes a Failure error carrying the
            // exception message.
            return Error.Failure("CurrencyRateSync.ErpFeedFailed", $"Reading currency rates from the ERP failed: {ex.Message}");
        }

        var staged = 0;
        // ChunkSize is read on each run, and zero or a negative value is clamped to 1. For
        // example, 250 rates with ChunkSize 100 give chunks of 100, 100 and 50. An empty feed
        // gives no chunks, and 0 is logged and returned.
        foreach (var chunk in rates.Chunk(Math.Max(1, settings.CurrentValue.ChunkSize)))
        {
            var result = await soltevikService.SubmitCurrencyRatesAsync(chunk.Select(r => new SoltevikRateSubmissionDto
            {
                CurrencyCode = r.CurrencyCode,
                BaseCurrency = r.BaseCurrency,
                Rate = r.Rate,
                EffectiveDate = r.EffectiveDate
            }).ToList(), cancellationToken);
            if (result.IsError)
                return result.Errors;
            // This adds the count the service reports, not the chunk size, so the log can show
            // fewer staged than sent.
            staged += result.Value;
        }

        logger.LogInformation("Currency rate sync: {Count} rates sent, {Staged} staged by Soltevik", rates.Count, staged);
        return staged;
    }
}

/// <summary>The active ERP's currency rate feed.</summary>
public sealed class ErpCurrencyRateFeedAdapter(IServiceProvider services) : IErpCurrencyRateFeed
{
    public Task<IReadOnlyList<ErpCurrencyRateDto>> GetCurrencyRatesAsync(CancellationToken cancellationToken = default)
        => ActiveErpFeed.Resolve<IErpCurrencyRateFeed>(services).GetCurrencyRatesAsync(cancellationToken);
}

/// <summary>For an ERP without a currency rate feed: every read fails with the reason.</summary>
public sealed class UnsupportedErpCurrencyRateFeed : IErpCurrencyRateFeed
{
    public Task<IReadOnlyList<ErpCurrencyRateDto>> GetCurrencyRatesAsync(CancellationToken cancellationToken = default)
        => throw new NotSupportedException("The active ERP provides no currency rate feed.");
}
