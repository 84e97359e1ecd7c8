using ErrorOr;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// On-demand fiscal-day-open seam, kept separate from IFdmsDayManagementService
/// so callers that only need to ensure a day is open depend on nothing else.
/// </summary>
public interface IFiscalDayOnDemandOpener
{
    // Opens a fiscal day only if one isn't already open.
    Task<ErrorOr<Success>> EnsureOpenAsync(CancellationToken cancellationToken = default);
}
