using Telvonex.FDMS.Contracts.Abstractions;
using CalvoRia.SharedKernel.Configuration;

using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// <see cref="IFiscalDayStateReader"/> backed by the FDMS state store's <c>DeviceState</c> row.
/// </summary>
/// <remarks>
/// This is a pure read over the state the store already holds — it persists nothing. In the
/// embedded hierarchy it reads the same store the serialiser writes, so the value is always the
/// authority's own persisted truth; there is no second copy to drift. <c>fiscalDayStatus</c> is
/// the authority's own persisted value, under its own rules — not reinvented here.
/// </remarks>
public sealed class FdmsFiscalDayStateReader : IFiscalDayStateReader
{
    private readonly IFdmsStateStore _stateStore;
    private readonly IOptionsMonitor<FdmsConfig> _fdmsOptions;

    public FdmsFiscalDayStateReader(IFdmsStateStore stateStore, IOptionsMonitor<FdmsConfig> fdmsOptions)
    {
        _stateStore = stateStore;
        _fdmsOptions = fdmsOptions;
    }

    /// <inheritdoc />
    public async Task<FiscalDayOpenState?> ReadAsync(CancellationToken cancellationToken = default)
    {
        // CurrentValue is read on every call, so a changed DeviceId applies from the next read
        // without a restart.
        var deviceState = await _stateStore.GetDeviceStateAsync(_fdmsOptions.CurrentValue.DeviceId, cancellationToken);
        // A missing row yields null rather than Closed, so callers can tell an unknown device from
        // a closed day.
        return deviceState is null ? null : FiscalDayOpenState.From(deviceState.FiscalDayStatus, deviceState.FiscalDayOpenedAt);
    }
}
