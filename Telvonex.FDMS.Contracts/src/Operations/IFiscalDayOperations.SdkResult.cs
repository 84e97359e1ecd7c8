using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Fiscal day open/close lifecycle operations.
/// </summary>
public interface IFiscalDayOperations
{
    /// <summary>
    /// Opens a new fiscal day on the FDMS device.
    /// The fiscal day number used is the <c>LastFiscalDayNo</c> + 1, or 1 if no day existed.
    /// </summary>
    Task<SdkResult<FiscalDayOpeningResult>> OpenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Closes the current fiscal day and submits the fiscal day summary to FDMS.
    /// </summary>
    Task<SdkResult<FiscalDayStatusResult>> CloseAsync(CancellationToken cancellationToken = default);
}
