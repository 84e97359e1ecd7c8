using ErrorOr;

namespace CalvoRia.SharedKernel.Utilities;

/// <summary>
/// Builds the Soltevik bill number for an account's statement: the provider short code followed by
/// the account number and the period as yyyyMM, so one account gets one bill number per period.
/// </summary>
public static class BillNumberGenerator
{
    public static ErrorOr<string> Generate(string shortCode, string accountNumber, int periodYear, int periodMonth)
    {
        if (string.IsNullOrWhiteSpace(shortCode))
            return Error.Validation("BillNumber.ShortCodeRequired", "The service provider short code is required.");
        if (string.IsNullOrWhiteSpace(accountNumber))
            return Error.Validation("BillNumber.AccountRequired", "The account number is required.");
        if (periodMonth is < 1 or > 12 || periodYear is < 2000 or > 9999)
            return Error.Validation("BillNumber.InvalidPeriod", $"Period {periodYear}-{periodMonth} is invalid.");

        return $"{shortCode}{accountNumber.Trim()}{periodYear:D4}{periodMonth:D2}";
    }
}
