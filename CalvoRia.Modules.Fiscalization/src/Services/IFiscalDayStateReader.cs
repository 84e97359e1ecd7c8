namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Reads the current fiscal-day-open state.
/// </summary>
public interface IFiscalDayStateReader
{
    /// <summary>
    /// Returns the state directly, with no error channel.
    /// </summary>
    Task<FiscalDayOpenState> ReadAsync(CancellationToken cancellationToken = default);
}
