using System.Globalization;
using Telvonex.Dalrofen.GrpcService.Debtors;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using Grpc.Core;
using Microsoft.Extensions.Logging;
using DebtorsService = Telvonex.Dalrofen.GrpcService.Debtors.DebtorsService;

namespace CalvoRia.ErpPlugin.Dalrofen.Services;

/// <summary>
/// Dalrofen implementation of the ERP currency-rate feed. Reads the
/// procur exchange-rate table through the shared <c>DebtorsService</c> gRPC
/// endpoint — the gRPC service is the sanctioned consumer boundary (no direct DB access).
/// </summary>
public class DalrofenCurrencyRateFeed : IErpCurrencyRateFeed
{
    private readonly DebtorsService.DebtorsServiceClient _debtorsClient;
    private readonly ILogger<DalrofenCurrencyRateFeed> _logger;

    public DalrofenCurrencyRateFeed(
        DebtorsService.DebtorsServiceClient debtorsClient,
        ILogger<DalrofenCurrencyRateFeed> logger)
    {
        _debtorsClient = debtorsClient;
        _logger = logger;
    }

    public async Task<IReadOnlyList<ErpCurrencyRateDto>> GetCurrencyRatesAsync(
        CancellationToken cancellationToken = default)
    {
        GetCurrencyRatesResponse response;
        try
        {
            response = await _debtorsClient.GetCurrencyRatesAsync(
                new GetCurrencyRatesRequest(),
                cancellationToken: cancellationToken);
        }
        catch (RpcException ex)
        {
            _logger.LogError(ex, "gRPC error fetching Dalrofen currency rates: {StatusCode} {Detail}",
                ex.StatusCode, ex.Status.Detail);
            // Rethrown so the caller sees the original status code; logging here only adds
            // context.
            throw;
        }

        var rates = MapRates(response.Rates);

        // An empty list is returned, not thrown, so the caller decides whether a missing base row
        // is fatal.
        if (rates.Count == 0)
        {
            _logger.LogWarning("Dalrofen procur returned no usable rates (no base currency or all rows invalid).");
        }
        else
        {
            // Every DTO carries the same BaseCurrency, so the first one is enough for the log
            // line.
            _logger.LogInformation("Fetched {Count} Dalrofen currency rates (base {Base}).",
                rates.Count, rates[0].BaseCurrency);
        }

        return rates;
    }

    /// <summary>
    /// Converts the procur rows into the contract DTO. The stored rate is passed
    /// through unchanged as <c>Rate</c> per <c>CurrencyCode</c>. The Base="Y" row
    /// supplies the base <c>CurrencyCode</c>, echoed verbatim on every rate. Rows
    /// without a code, and rows whose rate is missing, non-numeric or not positive,
    /// are dropped. Pure (no I/O) so it is unit-testable without a live gRPC channel.
    /// </summary>
    internal static IReadOnlyList<ErpCurrencyRateDto> MapRates(IReadOnlyList<CurrencyRate> rows)
    {
        // Only the first Base="Y" row sets the base currency; any later base-marked rows are still
        // emitted at rate 1.
        var baseRow = rows.FirstOrDefault(r => IsBase(r.Base));
        if (baseRow is null)
        {
            // With no base row there is nothing to anchor the rates to, so the whole table is
            // dropped rather than partly emitted.
            return Array.Empty<ErpCurrencyRateDto>();
        }

        var baseCurrency = (baseRow.Code ?? string.Empty).Trim().ToUpperInvariant();
        var result = new List<ErpCurrencyRateDto>(rows.Count);

        foreach (var row in rows)
        {
            var code = (row.Code ?? string.Empty).Trim().ToUpperInvariant();
            if (code.Length == 0)
            {
                continue;
            }

            decimal divisor;
            if (IsBase(row.Base))
            {
                // The base-marked currency is the 1:1 anchor by definition.
                // Emit it at 1 regardless of the stored rate.
                divisor = 1m;
            }
            else if (!decimal.TryParse(row.Rate, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out divisor) || divisor <= 0m)
            {
                continue;
            }

            result.Add(new ErpCurrencyRateDto
            {
                CurrencyCode = code,
                BaseCurrency = baseCurrency,
                Rate = divisor,
                EffectiveDate = ToDate(row.Date)
            });
        }

        return result;
    }

    private static bool IsBase(string? flag) =>
        string.Equals(flag?.Trim(), "Y", StringComparison.OrdinalIgnoreCase);

    private static DateTime ToDate(Telvonex.Dalrofen.GrpcService.Common.Timestamp? ts)
    {
        // Out-of-range or missing date parts fall back to today's UTC date instead of failing the
        // whole feed.
        if (ts is null || ts.Year < 1 || ts.Month is < 1 or > 12 || ts.Day is < 1 or > 31)
        {
            return DateTime.UtcNow.Date;
        }

        // Day 31 in a 30-day month (or 29 February outside a leap year) passes the range check
        // above but throws here, so it gets the same fallback.
        try
        {
            return new DateTime(ts.Year, ts.Month, ts.Day, 0, 0, 0, DateTimeKind.Utc);
        }
        catch
        {
            return DateTime.UtcNow.Date;
        }
    }
}
