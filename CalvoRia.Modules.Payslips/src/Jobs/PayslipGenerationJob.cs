/*
 * Runs the payslip generation handler with only a cancellation token, as a Hangfire job. It throws
 * on an error result so that a failed run is retried.
 */
using CalvoRia.Modules.Payslips.Features.Payslips;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payslips.Jobs;

public class PayslipGenerationJob
{
    private readonly PayslipGenerationHandler _handler;

    private readonly ILogger<PayslipGenerationJob> _logger;
    public PayslipGenerationJob(
        PayslipGenerationHandler handler,
        ILogger<PayslipGenerationJob> logger)
    {
        _handler = handler;
        _logger = logger;
    }

    [DisableConcurrentExecution(timeoutInSeconds: 600)]
    [AutomaticRetry(Attempts = 3, DelaysInSeconds = [60, 300, 900], OnAttemptsExceeded = AttemptsExceededAction.Fail)]
    [JobDisplayName("Payslip Generation")]
    [Queue("default")]
    public async Task ExecuteAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Payslip generation job starting");

        // The named argument leaves the handler's employee and period parameters at their
        // defaults. The single-employee job fills them in.
        var result = await _handler.ExecuteAsync(cancellationToken: cancellationToken);

        if (result.IsError)
        {
            var errors = string.Join(", ", result.Errors.Select(e => e.Description));
            _logger.LogError("Payslip generation job failed: {Errors}", errors);
            throw new InvalidOperationException($"Payslip generation failed: {errors}");
        }

        _logger.LogInformation("Payslip generation job completed successfully");
    }
}
