using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;
using CalvoRia.SharedKernel.Models;
using CalvoRia.SharedKernel.Utilities;

namespace CalvoRia.Modules.Statements.Services.Channels;

/// <summary>
/// Whether a bill may be built for a statement whose outstanding balance is zero or negative.
/// The default is <see cref="PositiveOnly"/>.
/// </summary>
public readonly record struct SoltevikBillBuildPolicy(bool AllowNonPositive)
{
    public static SoltevikBillBuildPolicy PositiveOnly => new(AllowNonPositive: false);
}

/// <summary>
/// The outcome of building a Soltevik bill from one statement. When a bill is skipped or fails,
/// the reason travels with the outcome in <see cref="Message"/>.
/// </summary>
internal sealed record SoltevikBillBuildResult(
    SoltevikBillBuildStatus Status,
    string? BillNumber = null,
    SoltevikBillSubmissionDto? Bill = null,
    string? Message = null);

/// <summary>
/// Domain → wire mapping for the Soltevik bill stream: turns a
/// <see cref="StatementDistributionRequest"/> into a <see cref="SoltevikBillSubmissionDto"/>.
/// </summary>
internal static class SoltevikBillBuilder
{
    // A statement with no currency cannot become a bill.
    internal const string MissingCurrencyMessage =
        "Statement has no currency. Refusing to publish a bill without one; " +
        "check the ERP's base currency configuration.";

    public static SoltevikBillBuildResult Build(
        StatementDistributionRequest request,
        string shortCode,
        SoltevikBillBuildPolicy policy)
    {
        if (string.IsNullOrWhiteSpace(request.CurrencyCode))
        {
            return new SoltevikBillBuildResult(SoltevikBillBuildStatus.Error, Message: MissingCurrencyMessage);
        }

        var currency = request.CurrencyCode;

        // Zero counts as non-positive, so a 0.00 balance is skipped unless the policy allows it.
        if (!policy.AllowNonPositive && request.OutstandingBalance <= 0)
        {
            return new SoltevikBillBuildResult(
                SoltevikBillBuildStatus.SkippedNonPositive,
                Message: $"Outstanding balance {request.OutstandingBalance:0.##} {currency} is not positive and " +
                         $"non-positive bill ingestion is not enabled for this provider.");
        }

        var billNumberResult = BillNumberGenerator.Generate(
            shortCode, request.AccountNumber, request.PeriodYear, request.PeriodMonth);

        if (billNumberResult.IsError)
        {
            return new SoltevikBillBuildResult(
                SoltevikBillBuildStatus.Error,
                Message: string.Join(", ", billNumberResult.Errors.Select(e => e.Description)));
        }

        var billNumber = billNumberResult.Value;

        // The unique number is the bill number without its shortcode prefix.
        var accountSuffix = billNumber[shortCode.Length..];

        // With no due date, the statement date plus 30 days is used, for example 1 March becomes
        // 31 March.
        var dueDate = request.DueDate ?? request.StatementDate.AddDays(30);
        var description = $"Statement {request.PeriodYear}-{request.PeriodMonth:D2}";

        var bill = new SoltevikBillSubmissionDto
        {
            AccountNumber = request.AccountNumber,
            Amount = request.OutstandingBalance,
            DueDate = dueDate,
            Description = description,
            BillData = new Dictionary<string, object>
            {
                ["UniqueNo"] = accountSuffix,
                ["BillNo"] = billNumber,
                ["Amount"] = request.OutstandingBalance,
                ["DueDate"] = dueDate,
                ["Currency"] = currency,
                ["AccountNo"] = request.AccountNumber,
                ["Name"] = request.CustomerName ?? request.AccountNumber,
                ["Description"] = description
            }
        };

        return new SoltevikBillBuildResult(SoltevikBillBuildStatus.Built, BillNumber: billNumber, Bill: bill);
    }
}
