namespace Telvonex.FDMS.Services;

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Telvonex.FDMS.Contracts.Data.Entities;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Results;

/// <summary>
/// Contract only; lookup and caching rules live in the implementation. Callers pass a device id,
/// and each result is wrapped in Result, so failures come back as values.
/// </summary>
internal interface ITaxConfigurationService
{
    /// <summary>Stores device tax rates.</summary>
    Task<Result<bool>> UpdateCachedTaxesAsync(int deviceId, IEnumerable<TaxRate> taxes, CancellationToken cancellationToken = default);

    /// <summary>Gets cached tax configuration.</summary>
    Task<Result<IReadOnlyList<ApplicableTax>>> GetCachedTaxesAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>Finds the applicable TaxId for a transaction line tax percent.</summary>
    Task<Result<int?>> ResolveTaxIdAsync(int deviceId, decimal taxPercent, CancellationToken cancellationToken = default);
}
