using System.Globalization;
using Telvonex.Dalrofen.GrpcService.Debtors;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using DebtorsService = Telvonex.Dalrofen.GrpcService.Debtors.DebtorsService;
using Grpc.Core;
using Microsoft.Extensions.Logging;

namespace CalvoRia.ErpPlugin.Dalrofen.Services;

/// <summary>
/// Dalrofen implementation of the shared <see cref="IErpDebtorBalanceFeed"/> contract.
///
/// The debtor-balance wire contract is consumed straight from the generated client
/// (<c>DebtorsService.DebtorsServiceClient</c>).
///
/// <para><b>Resume semantics.</b> Every streamed balance carries a
/// <c>ResumeFrom</c> cursor of its account number plus one, so the next
/// incremental sync resumes strictly after the last synced account. Accounts that
/// are not plain whole numbers carry no cursor.</para>
/// </summary>
public class DalrofenDebtorBalanceFeed : IErpDebtorBalanceFeed
{
    private readonly DebtorsService.DebtorsServiceClient _debtorsClient;
    private readonly ILogger<DalrofenDebtorBalanceFeed> _logger;

    public DalrofenDebtorBalanceFeed(
        DebtorsService.DebtorsServiceClient debtorsClient,
        ILogger<DalrofenDebtorBalanceFeed> logger)
    {
        _debtorsClient = debtorsClient;
        _logger = logger;
    }

    public async IAsyncEnumerable<ErpDebtorBalanceDto> GetDebtorBalancesStreamAsync(
        ErpDebtorBalanceFilterDto filter,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var request = new StreamDebtorBalancesRequest
        {
            IncludeZeroBalance = filter.IncludeZeroBalance,
            IncludeCredit = filter.IncludeCredit,
        };
        // Blank bounds leave StartAccount and EndAccount unset, so that end of the range stays
        // open on the server.
        if (!string.IsNullOrWhiteSpace(filter.StartAccount))
        {
            request.StartAccount = new Telvonex.Dalrofen.GrpcService.Common.NullableDecimal
            {
                Value = filter.StartAccount
            };
        }
        if (!string.IsNullOrWhiteSpace(filter.EndAccount))
        {
            request.EndAccount = new Telvonex.Dalrofen.GrpcService.Common.NullableDecimal
            {
                Value = filter.EndAccount
            };
        }

        _logger.LogInformation(
            "Streaming Dalrofen debtor balances (includeZero={IncludeZero}, includeCredit={IncludeCredit}, range {Start}-{End})",
            filter.IncludeZeroBalance, filter.IncludeCredit,
            filter.StartAccount ?? "*", filter.EndAccount ?? "*");

        // Disposing the call when enumeration ends or is abandoned releases the server stream.
        using var call = _debtorsClient.StreamDebtorBalances(request, cancellationToken: cancellationToken);

        var count = 0;
        await foreach (var balance in ReadBalancesWithMappedErrors(call.ResponseStream, cancellationToken))
        {
            count++;
            // Each balance is mapped and yielded as it arrives, so the full result set is never
            // buffered.
            yield return MapToDto(balance);
        }

        // Only reached when the stream completes; an exception or early stop by the consumer skips
        // this count.
        _logger.LogInformation("Streamed {Count} Dalrofen debtor balances", count);
    }

    /// <summary>
    /// Converts a streamed <c>DebtorBalance</c> to the contract DTO. The
    /// <c>Balance</c> is a decimal-backed <c>Money</c> message (an absent
    /// sub-message means zero, and the amount is parsed leniently — a malformed
    /// amount also yields zero), and the account is normalised (fractional tail
    /// stripped) to keep it whole. The resume cursor is the account plus one.
    /// Pure (no I/O) so it is unit-testable without a live gRPC channel.
    /// </summary>
    internal static ErpDebtorBalanceDto MapToDto(DebtorBalance balance)
    {
        var amount = 0m;
        var moneyAmount = balance.Balance;
        if (moneyAmount is not null && !string.IsNullOrWhiteSpace(moneyAmount.Amount))
        {
            // A failed parse leaves amount at zero, so a malformed amount becomes a zero balance
            // instead of an error.
            decimal.TryParse(moneyAmount.Amount, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out amount);
        }

        var accountNumber = balance.AccountNumber;
        // The currency comes from the same Money message; an absent message gives a null currency.
        var currency = balance.Balance?.Currency;

        return new ErpDebtorBalanceDto
        {
            // Normalise away any fractional tail so AccountNumber stays a whole
            // number in Dalrofen's native whole-number form (no-op on whole values).
            AccountNumber = DalrofenErpService.NormalizeAccountNumber(accountNumber),
            CustomerName = string.IsNullOrWhiteSpace(balance.CustomerName) ? null : balance.CustomerName,
            Balance = amount,
            CurrencyCode = string.IsNullOrWhiteSpace(currency) ? null : currency,
            ResumeFrom = ResumeFromAfter(accountNumber)
        };
    }

    /// <summary>
    /// Cursor that makes the next incremental sync resume strictly AFTER the last
    /// account synced: a plain whole account number stepped by one. Returns null
    /// when the input is empty or not a plain whole number.
    /// </summary>
    internal static string? ResumeFromAfter(string? rawAccountNumber)
    {
        // NumberStyles.None rejects signs, decimal points, spaces and separators, so "00123" gives
        // "124" while "123.0" or "-5" give no cursor.
        if (string.IsNullOrWhiteSpace(rawAccountNumber)
            || !decimal.TryParse(rawAccountNumber, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
        {
            return null;
        }

        // F0 prints the incremented value without a fraction or group separators, e.g. "00999"
        // becomes "1000".
        return (value + 1m).ToString("F0", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the server stream, translating <see cref="RpcException"/> into a mapped log
    /// line and rethrow. A cancellation the caller requested is logged as a warning;
    /// any other gRPC failure is logged as an error.
    /// </summary>
    private async IAsyncEnumerable<DebtorBalance> ReadBalancesWithMappedErrors(
        IAsyncStreamReader<DebtorBalance> responseStream,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        while (true)
        {
            DebtorBalance? balance;

            try
            {
                // The read sits inside the try because C# forbids yield return inside a try with
                // catch clauses; the balance is yielded after the block.
                if (!await responseStream.MoveNext(cancellationToken).ConfigureAwait(false))
                {
                    yield break;
                }

                balance = responseStream.Current;
            }
            catch (RpcException ex)
                when (ex.StatusCode == StatusCode.Cancelled && cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Dalrofen debtor-balance stream was cancelled before all balances were received.");
                // Rethrown after the warning, so the caller's enumeration still ends with the
                // exception.
                throw;
            }
            catch (RpcException ex)
            {
                _logger.LogError(ex, "gRPC error streaming Dalrofen debtor balances: {StatusCode} {Detail}",
                    ex.StatusCode, ex.Status.Detail);
                throw;
            }

            yield return balance;
        }
    }
}
