/*
 * Loads the fiscalised transactions recorded for one fiscal date from the history repository and
 * folds them into day totals: count, sales, refunds and VAT. Any exception along the way is logged
 * and returned as an ErrorOr failure instead of being thrown.
 */
using CalvoRia.Modules.Fiscalization.Application;
using CalvoRia.Modules.Fiscalization.Domain;
using ErrorOr;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Services;

public class FiscalDayCounterCalculationService : IFiscalDayCounterCalculationService
{
    private readonly IFiscalizationHistoryRepository fiscalizationHistoryRepository;
    private readonly ILogger<FiscalDayCounterCalculationService> logger;

    public FiscalDayCounterCalculationService(
        IFiscalizationHistoryRepository fiscalizationHistoryRepository,
        ILogger<FiscalDayCounterCalculationService> logger)
    {
        this.fiscalizationHistoryRepository = fiscalizationHistoryRepository;
        this.logger = logger;
    }

    public async Task<ErrorOr<FiscalDayCountersResult>> CalculateCountersAsync(
        DateOnly fiscalDate,
        CancellationToken cancellationToken = default)
    {
        try
        {
            logger.LogInformation("Calculating fiscal day counters for {FiscalDate}", fiscalDate);

            var transactions = await fiscalizationHistoryRepository.GetByFiscalDateAsync(fiscalDate, cancellationToken);

            logger.LogDebug(
                "Found {TransactionCount} fiscalized transactions for {FiscalDate}",
                transactions.Count,
                fiscalDate);

            // Sales sum the non-negative amounts, and refunds sum the negative ones and then take
            // the absolute value. For example, amounts 100, -30 and 0 give a count of 3, sales of
            // 100 and refunds of 30. VAT is summed over every transaction without splitting by
            // sign. An empty list yields all zeros.
            var result = new FiscalDayCountersResult
            {
                TransactionCount = transactions.Count,
                TotalSalesAmount = transactions.Where(t => t.Amount >= 0).Sum(t => t.Amount),
                TotalRefundAmount = Math.Abs(transactions.Where(t => t.Amount < 0).Sum(t => t.Amount)),
                TotalVatAmount = transactions.Sum(t => t.VatAmount)
            };

            logger.LogInformation(
                "Calculated counters for fiscal date {FiscalDate}: TransactionCount={TransactionCount}, Sales={TotalSales}, Refunds={TotalRefunds}, Vat={TotalVat}",
                fiscalDate,
                result.TransactionCount,
                result.TotalSalesAmount,
                result.TotalRefundAmount,
                result.TotalVatAmount);

            return result;
        }
        catch (Exception exception)
        {
            // Cancellation of the repository call also lands here, so it is reported as a failure
            // result rather than propagated.
            logger.LogError(
                exception,
                "Error calculating fiscal day counters for {FiscalDate}",
                fiscalDate);

            return Error.Failure(
                "FiscalDayCounter.CalculationFailed",
                $"Failed to calculate fiscal day counters: {exception.Message}");
        }
    }
}

/// <summary>
/// TotalRefundAmount holds a positive magnitude, while TotalVatAmount keeps whatever signs the
/// transactions carry.
/// </summary>
public class FiscalDayCountersResult
{
    public int TransactionCount { get; set; }
    public decimal TotalSalesAmount { get; set; }
    public decimal TotalRefundAmount { get; set; }
    public decimal TotalVatAmount { get; set; }
}
