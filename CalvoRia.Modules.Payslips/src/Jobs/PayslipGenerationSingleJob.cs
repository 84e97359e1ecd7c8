/*
 * Generates a payslip on demand for one employee code and period through the same generation
 * handler. It fails the Hangfire job when the handler returns errors.
 */
using CalvoRia.Modules.Payslips.Features.Payslips;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payslips.Jobs;

public class PayslipGenerationSingleJob
{
    private readonly PayslipGenerationHandler _handler;

    private readonly ILogger<PayslipGenerationSingleJob> _logger;
    public PayslipGenerationSingleJob(
        PayslipGenerationHandler handler,
        ILogger<PayslipGenerationSingleJob> logger)
    {
        _handler = handler;
        _logger = logger;
    }

    /// <summary>
    /// {0} is the first job argument, so the dashboard shows something like "Payslip Generation -
    /// 1042". There is no concurrency lock here, so runs for different employees can overlap.
    /// </summary>
    [JobDisplayName("Payslip Generation - {0}")]
    [Queue("default")]
    public async Task ExecuteAsync(
        int employeeCode,
        int periodYear,
        int periodMonth,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Manual payslip generation for employee {EmpCode}, period {Year}-{Month:D2}",
            employeeCode,
            periodYear,
            periodMonth);

        // The handler takes the employee code as text, so the integer is converted first, for
        // example 1042 becomes "1042".
        var result = await _handler.ExecuteAsync(employeeCode.ToString(), periodYear, periodMonth, cancellationToken);

        if (result.IsError)
        {
            var errors = string.Join(", ", result.Errors.Select(e => e.Description));
            _logger.LogError("Manual payslip generation failed: {Errors}", errors);
            throw new InvalidOperationException($"Payslip generation failed: {errors}");
        }

        _logger.LogInformation("Manual payslip generation completed");
    }
}
