namespace Telvonex.FDMS.Services;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.FDMS.Contracts.Models.Dtos;

/// <summary>
/// Internal — device-scoped, day-scoped fiscal-counter accumulation: records delivered receipts
/// per fiscal day, computes the fiscal day counters, lists delivered global numbers, and cleans
/// up on day close.
/// </summary>
internal interface IFiscalCounterAccumulator
{
    /// <summary>Records the fiscal counters derived from this receipt.</summary>
    Task RecordReceiptAsync(int deviceId, int fiscalDayNo, Receipt receipt, CancellationToken cancellationToken = default);

    /// <summary>Returns the fiscal day counters accumulated for a fiscal day.</summary>
    Task<List<FiscalDayCounter>> GetFiscalDayCountersAsync(int deviceId, int fiscalDayNo, CancellationToken cancellationToken = default);

    /// <summary>Returns the distinct global numbers delivered for a fiscal day.</summary>
    Task<IReadOnlyList<int>> GetDeliveredGlobalNosAsync(int deviceId, int fiscalDayNo, CancellationToken cancellationToken = default);

    /// <summary>Cleans up the accumulated entries for a fiscal day after it is closed.</summary>
    Task CleanupAsync(int deviceId, int fiscalDayNo, CancellationToken cancellationToken = default);
}
