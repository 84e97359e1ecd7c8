/*
 * Runs the payslip distribution handler as a Hangfire job: it logs, runs the handler, and fails
 * the job when the result holds errors.
 */
using CalvoRia.Modules.Payslips.Features.Payslips;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payslips.Jobs;

public class PayslipDistributionJob
{
    private readonly PayslipDistributionHandler _handler;

    private readonly ILogger<PayslipDistributionJob> _logger;
    public PayslipDistributionJob(
        PayslipDistributionHandler handler,
        ILogger<PayslipDistributionJob> logger)
    {
        _handler = handler;
        _logger = logger;
    }

    /// <summary>
    /// The distributed lock stops two distribution runs from overlapping, since a second one waits
    /// up to 600 seconds for it. Two retries follow a failure.
    /// </summary>
    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    [AutomaticRetry(Attempts = 2, OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    [JobDisplayName("Payslip Distribution")]
    [Queue("default")]
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Payslip distribution job starting");

        var result = await _handler.ExecuteAsync(cancellationToken);

        if (result.IsError)
        {
            // Joins every error description, so errors "A" and "B" become "A, B" in both the log
            // entry and the exception message.
            var errors = string.Join(", ", result.Errors.Select(e => e.Description));
            _logger.LogError("Payslip distribution job failed: {Errors}", errors);
            throw new InvalidOperationException($"Payslip distribution failed: {errors}");
        }

        _logger.LogInformation("Payslip distribution job completed successfully");
    }
}
