/*
 * Supplies the email entry of the distribution channel set. Its send and applicability methods do
 * no delivery work: every send returns an unsuccessful result, and every account is reported as
 * not applicable. Only the preview method does real work, turning a statement request into a set
 * of display fields and an indented JSON rendering of the same data.
 */
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;
using ErrorOr;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Statements.Services.Channels;

/// <summary>
/// Email distribution channel - sends statements via email
/// </summary>
public class EmailDistributionChannel : IDistributionChannel
{
    public DistributionChannel ChannelType => DistributionChannel.Email;

    public Task<ErrorOr<ChannelDistributionResult>> DistributeAsync(
        StatementDistributionRequest request,
        CancellationToken cancellationToken = default)
    {
        // The failure is carried inside a ChannelDistributionResult value rather than as an
        // ErrorOr error, so callers must inspect IsSuccess and not only IsError.
        return Task.FromResult<ErrorOr<ChannelDistributionResult>>(
            new ChannelDistributionResult(
                IsSuccess: false,
                ErrorMessage: "Email distribution is not yet implemented"));
    }

    public Task<bool> IsApplicableAsync(
        string accountNumber,
        CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }

    public Task<ChannelPayloadPreview> BuildPayloadPreviewAsync(
        StatementDistributionRequest request,
        CancellationToken cancellationToken = default)
    {
        // The D2 format zero-pads the month, so month 3 renders as "03" in both the subject and
        // the Period field.
        var subject = $"Statement for {request.PeriodYear}-{request.PeriodMonth:D2} — {request.AccountNumber}";

        // The display values carry fallbacks for human reading: a null email shows "N/A", a null
        // currency shows "USD", and a balance of 1234.5 with F2 renders as "1234.50 USD". A null
        // or empty PDF array makes the null-conditional comparison false, giving "No".
        var displayFields = new Dictionary<string, string>
        {
            ["Recipient"] = request.CustomerEmail ?? "N/A",
            ["Subject"] = subject,
            ["Balance"] = $"{request.OutstandingBalance:F2} {request.CurrencyCode ?? "USD"}",
            ["Period"] = $"{request.PeriodYear}-{request.PeriodMonth:D2}",
            ["PDF Attached"] = request.StatementPdf?.Length > 0 ? "Yes" : "No"
        };

        // Unlike the display fields, the JSON keeps raw values, so a missing email or currency
        // serializes as null rather than a fallback; only pdfAttached reduces the PDF to a
        // boolean.
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            recipient = request.CustomerEmail,
            subject,
            customerName = request.CustomerName,
            accountNumber = request.AccountNumber,
            outstandingBalance = request.OutstandingBalance,
            currencyCode = request.CurrencyCode,
            periodYear = request.PeriodYear,
            periodMonth = request.PeriodMonth,
            pdfAttached = request.StatementPdf?.Length > 0
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        return Task.FromResult(new ChannelPayloadPreview(displayFields, json));
    }
}
