using ErrorOr;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Calculates fiscal day counters from persisted fiscalized transaction history.
/// </summary>
public interface IFiscalDayCounterCalculationService
{
    /// <summary>
    /// Reports an error value instead of throwing; the fiscalDate is the device-local fiscal day.
    /// </summary>
    Task<ErrorOr<FiscalDayCountersResult>> CalculateCountersAsync(
        DateOnly fiscalDate,
        CancellationToken cancellationToken = default);
}
