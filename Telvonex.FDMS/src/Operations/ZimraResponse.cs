/*
 * Static helpers classify ZIMRA outcomes: whether a failed call means the receipt is already on
 * file, whether the fiscal day status should pause submission, and whether a receipt is stranded
 * by a day change.
 */
namespace Telvonex.FDMS.Operations;

using System;
using System.Net;
using Telvonex.FDMS.Contracts.Exceptions;

internal static class ZimraResponse
{
    internal static bool IsAlreadySubmittedDuplicate(ZimraApiException ex)
    {
        if (ex.StatusCode == HttpStatusCode.Conflict) return true;
        // The error code and message are joined and lowercased so matching ignores case, and a
        // null ProblemDetails or ErrorCode adds nothing. For example, "Receipt was Already filed"
        // matches through the receipt-and-already pair.
        var combined = ((ex.ProblemDetails?.ErrorCode ?? "") + " " + ex.Message).ToLowerInvariant();
        return combined.Contains("duplicate")
            || combined.Contains("already submitted")
            || combined.Contains("already exists")
            || (combined.Contains("receipt") && combined.Contains("already"));
    }

    /// <summary>
    /// The comparison is exact and case-sensitive, and any other value returns false.
    /// </summary>
    internal static bool ShouldPauseSubmission(string fiscalDayStatus) =>
        fiscalDayStatus == "FiscalDayCloseInitiated" || fiscalDayStatus == "FiscalDayClosed";

    /// <summary>
    /// Returns false when either number is missing or not positive. For example, receipt day 41
    /// with current day 42 gives true, and 42 with 42 gives false.
    /// </summary>
    internal static bool BelongsToClosedFiscalDay(int? receiptFiscalDayNo, int? currentFiscalDayNo) =>
        receiptFiscalDayNo.HasValue && receiptFiscalDayNo.Value > 0
        && currentFiscalDayNo.HasValue && currentFiscalDayNo.Value > 0
        && receiptFiscalDayNo != currentFiscalDayNo;

    internal static string StrandedByDayRolloverMessage(int? receiptFiscalDayNo, int? currentFiscalDayNo) =>
        $"Receipt was signed under fiscal day {receiptFiscalDayNo} but fiscal day {currentFiscalDayNo} is now open. "
        + "Its counter and hash chain are bound to the closed day and cannot be re-signed, so submitting it would be filed "
        + "against the wrong day and would break that day's receipt sequence. This receipt needs an operator decision "
        + "(credit note / ZIMRA intervention) — it will not be retried.";
}
