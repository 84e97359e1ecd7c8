/*
 * Streams ERP debtor balances, maps each to a Soltevik account submission and sends them in
 * fixed-size chunks under one generation number. It sends the last partial chunk once the stream
 * ends, and only then finalizes the generation. The two feed classes below supply the stream: one
 * delegates to the active ERP's feed, and the other throws for an ERP that has none.
 */
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.Payments.Features.Accounts;

/// <summary>
/// Pushes every ERP debtor balance to Soltevik's account directory in chunks of <c>AccountSync:ChunkSize</c> under
/// one sync generation, then finalizes that generation. Any chunk that fails stops the pass before finalizing, so
/// Soltevik keeps the previous directory.
/// </summary>
public class AccountSyncHandler(
    IErpDebtorBalanceFeed feed,
    ISoltevikService soltevikService,
    IOptionsMonitor<AccountSyncSettings> settings,
    ILogger<AccountSyncHandler> logger)
{
    public async Task<ErrorOr<Success>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        // Read once per pass; a setting of 0 or below becomes 1.
        var chunkSize = Math.Max(1, settings.CurrentValue.ChunkSize);
        // The pass start time in Unix milliseconds tags every chunk and the finalize call.
        var generation = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Reused for every chunk. PushAsync hands the service a copy, so Clear leaves the sent
        // list intact.
        var chunk = new List<SoltevikAccountSubmissionDto>(chunkSize);
        // sent counts every account submitted, refused ones included; failed counts those Soltevik
        // refused.
        int sent = 0, failed = 0;

        try
        {
            await foreach (var balance in feed.GetDebtorBalancesStreamAsync(new ErpDebtorBalanceFilterDto(), cancellationToken))
            {
                chunk.Add(new SoltevikAccountSubmissionDto
                {
                    AccountNumber = balance.AccountNumber,
                    Name = balance.CustomerName ?? string.Empty,
                    Balance = balance.Balance,
                    Currency = balance.CurrencyCode,
                    CustomerReference = balance.CustomerReference
                });
                // With ChunkSize 100 and 250 balances, two full chunks go from here and the
                // remaining 50 after the loop.
                if (chunk.Count == chunkSize)
                {
                    var pushed = await PushAsync(chunk, generation, cancellationToken);
                    if (pushed.IsError)
                        return pushed.Errors;
                    sent += chunk.Count;
                    failed += pushed.Value;
                    chunk.Clear();
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any non-cancellation exception inside the loop, including the unsupported feed's
            // throw and one from PushAsync, is reported under this code; cancellation propagates.
            return Error.Failure("AccountSync.ErpFeedFailed", $"Reading debtor balances from the ERP failed: {ex.Message}");
        }

        if (chunk.Count > 0)
        {
            var pushed = await PushAsync(chunk, generation, cancellationToken);
            if (pushed.IsError)
                return pushed.Errors;
            sent += chunk.Count;
            failed += pushed.Value;
        }

        // Reached only when every chunk was accepted as a request; refused individual accounts do
        // not prevent finalizing.
        var finalized = await soltevikService.FinalizeAccountSyncAsync(generation, cancellationToken);
        if (finalized.IsError)
            return finalized.Errors;

        logger.LogInformation("Account sync generation {Generation}: {Sent} accounts sent, {Failed} refused by Soltevik", generation, sent, failed);
        return Result.Success;
    }

    /// <summary>Sends one chunk; the value is the number of accounts Soltevik refused.</summary>
    private async Task<ErrorOr<int>> PushAsync(List<SoltevikAccountSubmissionDto> chunk, long generation, CancellationToken cancellationToken)
    {
        var result = await soltevikService.SubmitAccountsAsync(chunk.ToList(), generation, cancellationToken);
        if (result.IsError)
            return result.Errors;
        foreach (var error in result.Value.Errors)
            logger.LogWarning("Soltevik refused account {AccountNumber}: {Message}", error.AccountNumber, error.Message);
        // Refusals are logged one by one and only counted, not returned as errors.
        return result.Value.Failed;
    }
}

/// <summary>The active ERP's debtor balance feed.</summary>
public sealed class ErpDebtorBalanceFeedAdapter(IServiceProvider services) : IErpDebtorBalanceFeed
{
    public IAsyncEnumerable<ErpDebtorBalanceDto> GetDebtorBalancesStreamAsync(ErpDebtorBalanceFilterDto filter, CancellationToken cancellationToken = default)
        => ActiveErpFeed.Resolve<IErpDebtorBalanceFeed>(services).GetDebtorBalancesStreamAsync(filter, cancellationToken);
}

/// <summary>For an ERP without a debtor balance feed: every read fails with the reason.</summary>
public sealed class UnsupportedErpDebtorBalanceFeed : IErpDebtorBalanceFeed
{
    /// <summary>
    /// Throws on the call itself rather than during enumeration, which AccountSyncHandler turns
    /// into an ErpFeedFailed error.
    /// </summary>
    public IAsyncEnumerable<ErpDebtorBalanceDto> GetDebtorBalancesStreamAsync(ErpDebtorBalanceFilterDto filter, CancellationToken cancellationToken = default)
        => throw new NotSupportedException("The active ERP provides no debtor balance feed.");
}
