using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvoRia.Modules.Payslips.Application;
using CalvoRia.Modules.Payslips.Domain;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payslips.Features.Payslips;

/// <summary>
/// Hangfire handler for generating monthly payslips for all active employees
/// from the payroll provider. Creates PayslipWorkflow records for each employee.
/// </summary>
public class PayslipGenerationHandler
{
    private readonly IPayslipDbContext _db;
    private readonly IPayslipService _payslipService;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<PayslipGenerationHandler> _logger;

    private const int BatchSaveSize = 50;

    public PayslipGenerationHandler(
        IPayslipDbContext dbContext,
        IPayslipService payslipService,
        TimeProvider timeProvider,
        ILogger<PayslipGenerationHandler> logger)
    {
        _db = dbContext;
        _payslipService = payslipService;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Main handler: generates payslips for all active employees for the given period.
    /// </summary>
    /// <param name="singleEmployeeCode">Optional: generate for a single employee only (for ad-hoc testing).</param>
    /// <param name="periodYear">Override year (defaults to last month).</param>
    /// <param name="periodMonth">Override month (defaults to last month).</param>
    public async Task<ErrorOr<Success>> ExecuteAsync(
        string? singleEmployeeCode = null,
        int? periodYear = null,
        int? periodMonth = null,
        CancellationToken cancellationToken = default)
    {
        // Both defaults come from one date, so January runs yield December of the previous year.
        // Overriding only one of the two parameters mixes it with last month's other part.
        var lastMonth = _timeProvider.GetUtcNow().UtcDateTime.AddMonths(-1);
        var year = periodYear ?? lastMonth.Year;
        var month = periodMonth ?? lastMonth.Month;

        _logger.LogInformation("Payslip generation started for period {Year}-{Month:D2}", year, month);

        // Fetch the list of employees to process.
        // When a single employee is specified, skip the provider list and process only that employee.
        List<string> employeeCodes;
        if (singleEmployeeCode is not null)
        {
            // The provider list is bypassed here, so the code is not checked against the active
            // employees.
            employeeCodes = [singleEmployeeCode];
        }
        else
        {
            var employeesResult = await GetEmployeeListAsync(cancellationToken);
            if (employeesResult.IsError)
                return employeesResult.Errors;
            employeeCodes = employeesResult.Value;
        }

        // An empty list is treated as success with a warning, not an error, so scheduled runs
        // don't fail when the provider has no employees.
        if (employeeCodes.Count == 0)
        {
            _logger.LogWarning("No employees configured for payslip generation");
            return Result.Success;
        }

        int processed = 0, failed = 0;

        foreach (var empCode in employeeCodes)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // A failure for one employee doesn't stop the loop. It is only counted and logged.
            var result = await ProcessEmployeeAsync(empCode, year, month, cancellationToken);
            if (result.IsError)
            {
                failed++;
                var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                _logger.LogError("Failed to process payslip for employee {EmpCode}: {Errors}",
                    empCode, errors);
            }
            else
            {
                processed++;
            }

            // Batch-save every N records to manage memory for large employee sets
            if ((processed + failed) % BatchSaveSize == 0)
            {
                await _db.SaveChangesAsync(cancellationToken);
                _logger.LogDebug("Batch saved: {Count} workflows", processed + failed);
            }
        }

        // Save any remaining records after the loop
        await _db.SaveChangesAsync(cancellationToken);

        _logger.LogInformation("Payslip generation completed: {Processed} succeeded, {Failed} failed",
            processed, failed);

        return failed == 0
            ? Result.Success
            : Error.Failure("PayslipGeneration.PartialFailure",
                $"Failed to generate {failed} of {processed + failed} payslips");
    }

    /// <summary>
    /// Processes a single employee's payslip generation.
    /// </summary>
    private async Task<ErrorOr<Success>> ProcessEmployeeAsync(
        string empCode, int year, int month, CancellationToken ct)
    {
        // Skip if already generated for this period
        var existing = await _db.PayslipWorkflows
            .Where(w => w.EmployeeCode == empCode &&
                        w.PeriodYear == year && w.PeriodMonth == month &&
                        w.Status != PayslipWorkflowStatus.Failed_Generation)
            .FirstOrDefaultAsync(ct);

        if (existing is not null)
        {
            _logger.LogDebug("Payslip already exists for employee {EmpCode}, period {Year}-{Month:D2}, skipping",
                empCode, year, month);
            return Result.Success;
        }

        // Fetch payslip data from provider
        var payslipResult = await _payslipService.GetPayslipAsync(empCode, year, month, ct);
        if (payslipResult.IsError)
            return payslipResult.Errors;

        // Create workflow record
        var createResult = PayslipWorkflow.Create(empCode, payslipResult.Value.EmployeeName, year, month);
        if (createResult.IsError)
            return createResult.Errors;

        var workflow = createResult.Value;

        // Serialize payslip data and transition to ReadyForDistribution
        var payslipData = System.Text.Json.JsonSerializer.Serialize(payslipResult.Value,
            new System.Text.Json.JsonSerializerOptions
            {
                PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
            });

        var markResult = workflow.MarkReadyForDistribution(payslipData);
        if (markResult.IsError)
            return markResult.Errors;

        // The workflow and its history row are only tracked here. They are written at the next
        // batch save or the final save.
        _db.PayslipWorkflows.Add(workflow);

        _db.PayslipWorkflowHistories.Add(new PayslipWorkflowHistory
        {
            PayslipWorkflowId = workflow.Id,
            Timestamp = DateTimeOffset.UtcNow,
            JobName = "PayslipGeneration",
            IsError = false,
            Message = $"Payslip generated for {empCode} ({year}-{month:D2})",
            NewStatus = PayslipWorkflowStatus.ReadyForDistribution
        });

        return Result.Success;
    }

    /// <summary>
    /// Gets the list of employees to process from IPayslipService,
    /// which reads the active employee list from the configured payroll provider.
    /// </summary>
    private async Task<ErrorOr<List<string>>> GetEmployeeListAsync(CancellationToken ct)
    {
        var result = await _payslipService.GetEmployeeListAsync(ct);

        if (result.IsError)
        {
            _logger.LogWarning("Failed to fetch employee list from provider: {Error}",
                result.Errors.First().Description);
            return result.Errors;
        }

        // The empty list is returned as a value, not an error, so the caller ends the run
        // successfully.
        if (result.Value.Count == 0)
        {
            _logger.LogWarning("Provider returned empty employee list");
            return new List<string>();
        }

        return result.Value;
    }
}
