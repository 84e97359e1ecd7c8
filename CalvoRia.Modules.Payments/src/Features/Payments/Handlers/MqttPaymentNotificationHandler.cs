using CalvoRia.Modules.Payments.Jobs;
using CalvoRia.SharedKernel.Infrastructure.Mqtt;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Features.Payments.Handlers;

/// <summary>
/// A payment notice from Soltevik over MQTT (topic <c>Mqtt:Topics:Payments</c>, default <c>soltevik/payments/#</c>)
/// starts a payment ingestion at once instead of at the next cron tick.
/// </summary>
public sealed class MqttPaymentNotificationHandler(
    IBackgroundJobClient jobs,
    IConfiguration configuration,
    ILogger<MqttPaymentNotificationHandler> logger) : IMqttMessageHandler
{
    public string TopicPattern => configuration["Mqtt:Topics:Payments"] ?? "soltevik/payments/#";

    public Task HandleAsync(string topic, string payload, CancellationToken cancellationToken)
    {
        var jobId = jobs.Enqueue<PaymentIngestionJob>(job => job.ExecuteAsync(CancellationToken.None));
        logger.LogInformation("Payment notice on {Topic}; ingestion queued as job {JobId}", topic, jobId);
        return Task.CompletedTask;
    }
}
