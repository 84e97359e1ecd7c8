using ErrorOr;
using Telvonex.FDMS.Contracts.Models.Enums;
using CalvoRia.Modules.Fiscalization.Features.FiscalDay;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Ensures ZIMRA has an open fiscal day before a receipt is submitted.
///
/// <para>When no fiscal day is open, the day is opened on demand and ZIMRA's status is
/// checked again to confirm it.</para>
///
/// <para>Concurrency: the SemaphoreSlim below serialises callers. Because ZIMRA's status is
/// read under the gate, the loser of a concurrent race sees Opened.</para>
/// </summary>
public sealed class FiscalDayOnDemandOpener : IFiscalDayOnDemandOpener
{
    /// <summary>
    /// Static, so the gate is shared by every instance in the process, not per instance; at most
    /// one status check and open runs at a time.
    /// </summary>
    private static readonly SemaphoreSlim OpenGate = new(1, 1);

    private readonly IFdmsDayManagementService dayService;
    private readonly FiscalDayOpenHandler openHandler;
    private readonly ILogger<FiscalDayOnDemandOpener> logger;

    public FiscalDayOnDemandOpener(
        IFdmsDayManagementService dayService,
        FiscalDayOpenHandler openHandler,
        ILogger<FiscalDayOnDemandOpener> logger)
    {
        this.dayService = dayService;
        this.openHandler = openHandler;
        this.logger = logger;
    }

    public async Task<ErrorOr<Success>> EnsureOpenAsync(CancellationToken cancellationToken = default)
    {
        // Waiting honours cancellation; if it is cancelled the gate was never taken, and the
        // finally below is not reached, so no extra release happens.
        await OpenGate.WaitAsync(cancellationToken);
        try
        {
            // Status is read only after the gate is held, so a caller that waited behind a
            // successful open sees the day as opened and does not open a second one.
            var statusResult = await dayService.GetFiscalDayStatusAsync(cancellationToken);
            if (statusResult.IsError)
            {
                // Status lookup errors are passed through unchanged; nothing is opened when the
                // status is unknown.
                return statusResult.Errors;
            }

            switch (statusResult.Value)
            {
                case FiscalDayStatus.FiscalDayOpened:
                    // A day is already open.
                    return Result.Success;

                case FiscalDayStatus.FiscalDayCloseInitiated:
                    // ZIMRA is still processing the previous close, so opening now is not
                    // possible; the caller should retry once the close completes.
                    return Error.Conflict(
                        "FiscalDay.CloseInProgress",
                        "ZIMRA is still closing the previous fiscal day, so a new one cannot be opened " +
                        "yet. The payment will be fiscalised once the close completes and a day is open.");

                case FiscalDayStatus.FiscalDayCloseFailed:
                    // The previous day failed to close, so a new one won't open until the
                    // close is retried or completed. Retrying "later" alone won't unblock this.
                    return Error.Conflict(
                        "FiscalDay.PreviousCloseFailed",
                        "The previous fiscal day failed to close on ZIMRA, so a new one cannot be opened. " +
                        "Retry the close (the FiscalDay manual operation, or the next scheduled close), " +
                        "or complete it on the ZIMRA portal if it is blocked by a rejected receipt.");

                case FiscalDayStatus.FiscalDayClosed:
                    // No open day. Open one now.
                    logger.LogInformation("No fiscal day is open on ZIMRA; opening one on demand for a pending receipt");

                    // No options are passed to the open workflow.
                    var openResult = await openHandler.ExecuteAsync(null, cancellationToken);
                    if (openResult.IsError)
                    {
                        return openResult.Errors;
                    }

                    // Confirm what ZIMRA actually reports now, not just the workflow's own
                    // bookkeeping: the workflow can be recorded as open while the day is
                    // really closed upstream.
                    var confirmedResult = await dayService.GetFiscalDayStatusAsync(cancellationToken);
                    if (confirmedResult.IsError)
                    {
                        return confirmedResult.Errors;
                    }

                    // Any state other than opened after a successful open is reported as a
                    // conflict needing operator action, not retried here.
                    if (confirmedResult.Value != FiscalDayStatus.FiscalDayOpened)
                    {
                        return Error.Conflict(
                            "FiscalDay.NotOpened",
                            $"Today's fiscal day workflow is recorded as open but ZIMRA reports {confirmedResult.Value}: the day " +
                            "was closed outside CalvoRia. An operator needs to reconcile the fiscal day " +
                            "workflow before receipts can be fiscalised again today.");
                    }

                    return Result.Success;

                // Statuses not handled above fail as unexpected rather than being treated as
                // closed, so no open is attempted for them.
                default:
                    return Error.Unexpected(
                        "FiscalDay.UnknownStatus",
                        $"ZIMRA reported an unknown fiscal day status: {statusResult.Value}.");
            }
        }
        finally
        {
            // Released in finally so an error or cancellation during the remote calls cannot leave
            // the gate held and block every later receipt.
            OpenGate.Release();
        }
    }
}
