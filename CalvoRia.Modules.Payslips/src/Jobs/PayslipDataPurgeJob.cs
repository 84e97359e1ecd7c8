/*
 * Runs the payslip data retention handler as a Hangfire job, logging start and end, and turns an
 * error result into an exception.
 */
using CalvoRia.Modules.Payslips.Features.Payslips;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payslips.Jobs;

public class PayslipDataPurgeJob
{
    private readonly PayslipDataRetentionHandler _handler;

    private readonly ILogger<PayslipDataPurgeJob> _logger;
    public PayslipDataPurgeJob(
        PayslipDataRetentionHandler handler,
        ILogger<PayslipDataPurgeJob> logger)
    {
        _handler = handler;
        _logger = logger;
    }

    /// <summary>
    /// Only one purge runs at a time, because a second start waits up to 600 seconds for the lock.
    /// A failed run is retried twice before it is marked failed.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    [AutomaticRetry(Attempts = 2, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    [JobDisplayName("Payslip Data Purge")]
    [Queue("default")]
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Payslip data purge job starting");

        var result = await _handler.ExecuteAsync(cancellationToken);

        if (result.IsError)
        {
            var errors = string.Join(", ", result.Errors.Select(e => e.Description));
            _logger.LogError("Payslip data purge job failed: {Errors}", errors);
            // Throwing instead of returning is what makes Hangfire count the run as failed and
            // apply the retry policy above.
            throw new InvalidOperationException($"Payslip data purge failed: {errors}");
        }

        _logger.LogInformation("Payslip data purge job completed successfully");
    }
}
