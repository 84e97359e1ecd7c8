using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Extensions;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.Payments.Features.Settlements;

/// <summary>
/// Fetches processor settlements from Soltevik (cursor <c>ProcessorSettlementSync:LastSettlementId</c>, at most
/// <c>MaxPagesPerRun</c> pages) into ProcessorSettlementPostings, then posts each pending one to the ERP as its net
/// and fee legs, using the currency's GL mapping. A settlement with no complete mapping, that does not balance, or
/// paid into an account Soltevik does not recognise is skipped with the reason; a failed posting is retried up to
/// <c>MaxAttempts</c> times.
/// </summary>
public class ProcessorSettlementSyncHandler(
    IProcessorSettlementDbContext dbContext,
    ISoltevikService soltevikService,
    IErpSettlementPoster poster,
    IOptionsMonitor<ProcessorSettlementSyncSettings> settings,
    ILogger<ProcessorSettlementSyncHandler> logger)
{
    public const string CursorKey = "ProcessorSettlementSync:LastSettlementId";

    public async Task<ErrorOr<Success>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var options = settings.CurrentValue;
        var fetched = await FetchAsync(options.MaxPagesPerRun, cancellationToken);
        if (fetched.IsError)
            return fetched.Errors;

        var pending = await dbContext.ProcessorSettlementPostings
            .Where(p => (p.Status == ProcessorSettlementPostingStatus.Pending || p.Status == ProcessorSettlementPostingStatus.Failed)
                        && p.Attempts < options.MaxAttempts)
            .ToListAsync(cancellationToken);

        foreach (var posting in pending)
            await PostAsync(posting, options, cancellationToken);

        await dbContext.SaveChangesAsync(cancellationToken);
        logger.LogInformation("Processor settlement sync: {Fetched} settlements fetched, {Pending} postings tried", fetched.Value, pending.Count);
        return Result.Success;
    }

    private async Task<ErrorOr<int>> FetchAsync(int maxPages, CancellationToken cancellationToken)
    {
        var cursor = await dbContext.JobConfigurations.FirstOrDefaultAsync(c => c.Key == CursorKey, cancellationToken);
        Guid? after = Guid.TryParse(cursor?.Value, out var parsed) ? parsed : null;
        var total = 0;

        for (var page = 0; page < Math.Max(1, maxPages); page++)
        {
            var result = await soltevikService.GetProcessorSettlementsAsync(after, cancellationToken);
            if (result.IsError)
                return result.Errors;
            if (result.Value.Count == 0)
                break;

            foreach (var settlement in result.Value)
                await UpsertAsync(settlement, cancellationToken);
            total += result.Value.Count;
            after = result.Value.Max(s => s.Id);
        }

        if (after is not null && after.ToString() != cursor?.Value)
        {
            cursor ??= dbContext.JobConfigurations.Add(new JobConfiguration { Key = CursorKey }).Entity;
            cursor.Value = after.ToString();
            cursor.LastUpdatedAtTimestamp = DateTimeExtensions.UtcNowMilliseconds();
            cursor.ConcurrencyToken++;
        }

        await dbContext.SaveChangesAsync(cancellationToken);
        return total;
    }

    /// <summary>A restatement replaces the figures of a settlement not yet posted; a posted one is left alone.</summary>
    private async Task UpsertAsync(SoltevikProcessorSettlementDto settlement, CancellationToken cancellationToken)
    {
        var posting = await dbContext.ProcessorSettlementPostings.FirstOrDefaultAsync(p => p.SettlementId == settlement.Id, cancellationToken);
        if (posting?.Status == ProcessorSettlementPostingStatus.Posted)
            return;

        if (posting is null)
        {
            posting = new ProcessorSettlementPosting { SettlementId = settlement.Id, CreatedTimestamp = DateTimeExtensions.UtcNowMilliseconds() };
            dbContext.ProcessorSettlementPostings.Add(posting);
        }

        posting.PaymentProcessorName = settlement.PaymentProcessorName;
        posting.PaymentProcessorCode = settlement.PaymentProcessorCode;
        posting.SettlementDate = settlement.SettlementDate;
        posting.ReconDate = settlement.ReconDate;
        posting.TransferReference = settlement.TransferReference;
        posting.CreditedAccountMasked = settlement.CreditedAccountMasked;
        posting.CreditedAccountRecognised = settlement.CreditedAccountRecognised;
        posting.Currency = settlement.Currency;
        posting.GrossAmount = settlement.GrossAmount;
        posting.FeeAmount = settlement.FeeAmount;
        posting.NetAmount = settlement.NetAmount;
        posting.IsBalanced = settlement.IsBalanced;
        posting.Status = ProcessorSettlementPostingStatus.Pending;
        posting.SkipReason = null;
        posting.Attempts = 0;
    }

    private async Task PostAsync(ProcessorSettlementPosting posting, ProcessorSettlementSyncSettings options, CancellationToken cancellationToken)
    {
        var mapping = options.MappingFor(posting.Currency);
        var skip = mapping is null ? "NoMapping"
            : mapping.MissingAccounts().Count > 0 ? "MappingIncomplete"
            : !posting.IsBalanced ? "Unbalanced"
            : !posting.CreditedAccountRecognised ? "UnrecognisedAccount"
            : null;
        if (skip is not null)
        {
            posting.Status = ProcessorSettlementPostingStatus.Skipped;
            posting.SkipReason = skip;
            logger.LogWarning("Settlement {SettlementId} ({Currency}) not posted: {Reason}", posting.SettlementId, posting.Currency, skip);
            return;
        }

        // Each leg credits the clearing account the payments were receipted against.
        var legs = new List<ErpSettlementLegRequest>
        {
            Leg(posting, SettlementLeg.Net, posting.NetAmount, mapping!.BankGl, mapping.ClearingGl, mapping.NetIncomeCode)
        };
        if (posting.FeeAmount > 0)
            legs.Add(Leg(posting, SettlementLeg.Fee, posting.FeeAmount, mapping.CommissionGl, mapping.ClearingGl, mapping.FeeIncomeCode));

        posting.Attempts++;
        posting.LastAttemptTimestamp = DateTimeExtensions.UtcNowMilliseconds();
        var result = await poster.PostSettlementAsync(new ErpSettlementPostingRequest
        {
            SettlementId = posting.SettlementId,
            SettlementDate = posting.SettlementDate,
            Currency = posting.Currency,
            TransferReference = posting.TransferReference,
            ProcessorName = posting.PaymentProcessorName,
            Legs = legs
        }, cancellationToken);

        if (result.IsError)
        {
            posting.Status = ProcessorSettlementPostingStatus.Failed;
            posting.LastError = string.Join(", ", result.Errors.Select(e => e.Description));
            logger.LogWarning("Settlement {SettlementId} posting failed (attempt {Attempt}): {Error}", posting.SettlementId, posting.Attempts, posting.LastError);
            return;
        }

        posting.NetErpReference = result.Value.FirstOrDefault(l => l.Leg == SettlementLeg.Net)?.ErpReference;
        posting.FeeErpReference = result.Value.FirstOrDefault(l => l.Leg == SettlementLeg.Fee)?.ErpReference;
        posting.Status = ProcessorSettlementPostingStatus.Posted;
        posting.PostedTimestamp = DateTimeExtensions.UtcNowMilliseconds();
        posting.LastError = null;
    }

    private static ErpSettlementLegRequest Leg(ProcessorSettlementPosting posting, SettlementLeg leg, decimal amount, string debit, string credit, string incomeCode) => new()
    {
        Leg = leg,
        Reference = SettlementLegReference.For(posting.SettlementId, leg),
        Amount = amount,
        DebitAccount = debit,
        CreditAccount = credit,
        IncomeCode = incomeCode,
        Description = $"{posting.PaymentProcessorCode} {leg} {posting.TransferReference}"
    };
}

/// <summary>The active ERP's settlement poster.</summary>
public sealed class ErpSettlementPosterAdapter(IServiceProvider services) : IErpSettlementPoster
{
    private IErpSettlementPoster Active => ActiveErpFeed.Resolve<IErpSettlementPoster>(services);

    public Task<ErrorOr<IReadOnlyList<ErpSettlementLegResult>>> PostSettlementAsync(ErpSettlementPostingRequest request, CancellationToken cancellationToken = default)
        => Active.PostSettlementAsync(request, cancellationToken);

    public Task<ErrorOr<ErpSettlementLegResult>> FindSettlementLegAsync(ErpSettlementLegLookup lookup, CancellationToken cancellationToken = default)
        => Active.FindSettlementLegAsync(lookup, cancellationToken);
}

/// <summary>For an ERP that cannot post settlements: every posting is refused with the reason.</summary>
public sealed class UnsupportedErpSettlementPoster : IErpSettlementPoster
{
    private static readonly Error Unsupported = Error.Failure("Erp.Settlement.Unsupported", "The active ERP cannot post processor settlements.");

    public Task<ErrorOr<IReadOnlyList<ErpSettlementLegResult>>> PostSettlementAsync(ErpSettlementPostingRequest request, CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<IReadOnlyList<ErpSettlementLegResult>>>(Unsupported);

    public Task<ErrorOr<ErpSettlementLegResult>> FindSettlementLegAsync(ErpSettlementLegLookup lookup, CancellationToken cancellationToken = default)
        => Task.FromResult<ErrorOr<ErpSettlementLegResult>>(Unsupported);
}
