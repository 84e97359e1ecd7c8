/*
 * Stands in as an SMS distribution channel. Distribution always completes unsuccessfully with a
 * not-implemented message, and IsApplicableAsync always reports false. Only the preview does real
 * work: it composes one text message from the request and shows it both as label/value pairs and
 * as indented JSON.
 */
using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;
using ErrorOr;

namespace CalvoRia.Modules.Statements.Services.Channels;

public class SmsDistributionChannel : IDistributionChannel
{
    public CalvoRia.SharedKernel.Configuration.DistributionChannel ChannelType => CalvoRia.SharedKernel.Configuration.DistributionChannel.Sms;

    public Task<ErrorOr<ChannelDistributionResult>> DistributeAsync(
        StatementDistributionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Completes synchronously with an unsuccessful result value rather than an ErrorOr error.
        return Task.FromResult<ErrorOr<ChannelDistributionResult>>(
            new ChannelDistributionResult(
                false,
                null,
                null,
                "SMS distribution is not yet implemented"));
    }

    public Task<bool> IsApplicableAsync(string accountNumber, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(false);
    }

    public Task<ChannelPayloadPreview> BuildPayloadPreviewAsync(
        StatementDistributionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Unlike the Soltevik preview, this one falls back to "USD" when the currency is missing.
        var message = $"Statement for {request.PeriodMonth:D2}/{request.PeriodYear}: " +
                     $"Balance {request.CurrencyCode ?? "USD"} {request.OutstandingBalance:F2}. " +
                     $"Account: {request.AccountNumber}";

        // Shows "N/A" when the mobile is null. Characters counts UTF-16 units of the composed
        // message: month 3 renders as "03", and a balance of 12.5 renders as "12.50".
        var formData = new Dictionary<string, string>
        {
            ["Mobile"] = request.CustomerMobile ?? "N/A",
            ["Message"] = message,
            ["Characters"] = message.Length.ToString()
        };

        // Holds raw values, so a null mobile or currency serializes as null here and the balance
        // is unrounded.
        var body = System.Text.Json.JsonSerializer.Serialize(new
        {
            mobile = request.CustomerMobile,
            message = message,
            accountNumber = request.AccountNumber,
            outstandingBalance = request.OutstandingBalance,
            currency = request.CurrencyCode
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });

        return Task.FromResult(new ChannelPayloadPreview(formData, body));
    }
}
