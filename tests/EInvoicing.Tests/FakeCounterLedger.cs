/*
 * An in-memory IErpCounterLedger whose public collections tests fill directly. The debtor, service
 * and route reads return copies of those collections taken at call time. Changed accounts are
 * served two at a time, with a cursor holding the numeric position in ChangeLog. PostAsync records
 * accepted postings under their reference, so repeating a reference returns the first id with the
 * flag true instead of posting again. FindAsync reads the same dictionary, so it finds only
 * postings PostAsync accepted.
 */
using System.Runtime.CompilerServices;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using ErrorOr;

namespace EInvoicing.Tests;

/// <summary>The ERP side for the tests: an in-memory counter ledger that refuses postings to unknown accounts.</summary>
public sealed class FakeCounterLedger : IErpCounterLedger
{
    public List<ErpCounterDebtorDto> Debtors { get; } = [];
    public List<ErpCounterServiceDto> Services { get; } = [];
    public List<ErpCounterRouteDto> Routes { get; } = [];
    /// <summary>
    /// The lookup ignores case, so a standing stored under "A1" is also found for "a1"; an account
    /// with no entry yields a NotFound error.
    /// </summary>
    public Dictionary<string, ErpAccountStandingDto> Standings { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> ChangeLog { get; } = [];
    /// <summary>
    /// Account numbers PostAsync accepts besides those in Debtors. This set ignores case, while the
    /// Debtors match in PostAsync is an exact, case-sensitive comparison.
    /// </summary>
    public HashSet<string> ExtraAccounts { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by posting reference with the default case-sensitive comparer; entries are never
    /// removed.
    /// </summary>
    public Dictionary<string, (ErpCounterPostingDto Posting, string Id)> Posted { get; } = [];

    public async IAsyncEnumerable<ErpCounterDebtorDto> GetDebtorsAsync([EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // ToList copies the list, so a test that adds debtors during enumeration does not hit a
        // collection-modified exception; Task.Yield makes each item complete asynchronously.
        foreach (var debtor in Debtors.ToList())
        {
            await Task.Yield();
            yield return debtor;
        }
    }

    public Task<ErrorOr<IReadOnlyList<ErpCounterServiceDto>>> GetServicesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<ErrorOr<IReadOnlyList<ErpCounterServiceDto>>>(Services.ToList());

    public Task<ErrorOr<IReadOnlyList<ErpCounterRouteDto>>> GetRoutesAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<ErrorOr<IReadOnlyList<ErpCounterRouteDto>>>(Routes.ToList());

    public Task<ErrorOr<ErpAccountStandingDto>> GetAccountStandingAsync(string accountNumber, string currency, CancellationToken cancellationToken = default) =>
        Task.FromResult(Standings.TryGetValue(accountNumber, out var s)
            ? (ErrorOr<ErpAccountStandingDto>)s
            : Error.NotFound("Fake.NoStanding", $"No standing for {accountNumber}"));

    /// <summary>Pages of two; the cursor is the position in the change log.</summary>
    public Task<ErrorOr<ErpChangedAccountsDto>> GetChangedAccountsAsync(string? cursor, CancellationToken cancellationToken = default)
    {
        // With five log entries: a null cursor returns entries 0–1 with cursor "2" and HasMore
        // true; "2" returns 2–3 with "4" and true; "4" returns entry 4 with "5" and false. A
        // cursor that is not an integer makes int.Parse throw.
        var from = string.IsNullOrEmpty(cursor) ? 0 : int.Parse(cursor);
        var page = ChangeLog.Skip(from).Take(2).ToList();
        return Task.FromResult<ErrorOr<ErpChangedAccountsDto>>(new ErpChangedAccountsDto
        {
            Accounts = page, Cursor = (from + page.Count).ToString(), HasMore = from + page.Count < ChangeLog.Count,
        });
    }

    public Task<ErrorOr<ErpCounterPostingResultDto>> PostAsync(ErpCounterPostingDto posting, CancellationToken cancellationToken = default)
    {
        // A repeated reference short-circuits before the account check, returning the stored id
        // with the flag true; nothing new is recorded.
        if (Posted.TryGetValue(posting.Reference, out var done))
            return Task.FromResult<ErrorOr<ErpCounterPostingResultDto>>(new ErpCounterPostingResultDto(posting.Reference, done.Id, true));
        // An unknown account yields a Validation error and nothing is stored, so a later FindAsync
        // for that reference returns NotFound.
        if (!Debtors.Any(d => d.AccountNumber == posting.AccountNumber) && !ExtraAccounts.Contains(posting.AccountNumber))
            return Task.FromResult<ErrorOr<ErpCounterPostingResultDto>>(Error.Validation("Fake.UnknownAccount", $"No account {posting.AccountNumber}"));
        // Ids run T1, T2, … from the dictionary count; since entries are never removed, each
        // accepted posting gets a distinct id.
        var id = "T" + (Posted.Count + 1);
        Posted[posting.Reference] = (posting, id);
        return Task.FromResult<ErrorOr<ErpCounterPostingResultDto>>(new ErpCounterPostingResultDto(posting.Reference, id, false));
    }

    public Task<ErrorOr<ErpCounterPostingRecordDto>> FindAsync(string reference, CancellationToken cancellationToken = default) =>
        Task.FromResult(Posted.TryGetValue(reference, out var p)
            ? (ErrorOr<ErpCounterPostingRecordDto>)new ErpCounterPostingRecordDto(reference, p.Id, p.Posting.Amount, p.Posting.Currency)
            : Error.NotFound("Fake.NotPosted", $"Nothing posted under {reference}"));
}
