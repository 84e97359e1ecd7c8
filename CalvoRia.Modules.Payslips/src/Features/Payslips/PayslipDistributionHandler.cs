/*
 * Emails each pending payslip to its employee as a PDF and records the result on its workflow.
 * ExecuteAsync loads workflows that are ReadyForDistribution, or Failed_Distribution and still
 * under the retry limit, and hands each to ProcessDistributionAsync, saving after each one.
 * ProcessDistributionAsync moves a failed workflow back to ready, rejects data that is missing or
 * still sealed, builds the PDF, reads the recipient from the same JSON, sends the email, and marks
 * the workflow completed with a history row. Failures found while preparing or sending go through
 * RecordFailureAsync, which marks the workflow failed, counts a retry, writes history and
 * escalates to manual review when CanRetry refuses.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvoRia.Modules.Payslips.Application;
using CalvoRia.Modules.Payslips.Domain;
using CalvoRia.Modules.Payslips.Infrastructure;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using CalvoRia.Modules.Payslips.Services;
using System.Text.RegularExpressions;

namespace CalvoRia.Modules.Payslips.Features.Payslips;

/// <summary>
/// Hangfire handler for distributing payslip PDFs via email.
/// Sends each generated payslip to the staff member's email address.
/// </summary>
public partial class PayslipDistributionHandler
{
    // Email addresses are personal data, and exception messages carry them.
    // Redact them before they are stored or logged.
    [GeneratedRegex("[^\\s@<>\"'(),;:]+@[^\\s@<>\"'(),;:]+")]
    private static partial Regex EmailAddress();
    private static string RedactEmailAddresses(string text) =>
        EmailAddress().Replace(text, "[address]");

    /// <summary>
    /// The context is shared by every payslip in a run. Status changes and history rows added by
    /// the private methods stay pending until ExecuteAsync calls SaveChangesAsync.
    /// </summary>
    private readonly IPayslipDbContext _db;
    private readonly IPdfGenerator _pdfGenerator;
    private readonly IEmailService _emailService;
    private readonly IConfiguration _configuration;
    private readonly ILogger<PayslipDistributionHandler> _logger;

    public PayslipDistributionHandler(
        IPayslipDbContext dbContext,
        IPdfGenerator pdfGenerator,
        IEmailService emailService,
        IConfiguration configuration,
        ILogger<PayslipDistributionHandler> logger)
    {
        _db = dbContext;
        _pdfGenerator = pdfGenerator;
        _emailService = emailService;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Main handler: loads pending payslips (ReadyForDistribution or Failed_Distribution with retries),
    /// generates PDFs, sends emails, updates status.
    /// </summary>
    public async Task<ErrorOr<Success>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Payslip distribution started");

        // Falls back to 3 when the key is absent. The same value drives both the query filter
        // below and the CanRetry check in RecordFailureAsync, so one run uses one limit.
        var maxRetries = _configuration.GetValue("PayslipDistribution:MaxRetries", 3);

        // With maxRetries 3, a Failed_Distribution workflow with RetryCount 2 is loaded, but one
        // with RetryCount 3 is not. Rows are loaded in full before the loop, oldest
        // CreatedTimestamp first.
        var pending = await _db.PayslipWorkflows
            .Where(w => w.Status == PayslipWorkflowStatus.ReadyForDistribution
                     || (w.Status == PayslipWorkflowStatus.Failed_Distribution && w.RetryCount < maxRetries))
            .OrderBy(w => w.CreatedTimestamp)
            .ToListAsync(cancellationToken);

        // Returns before any SaveChangesAsync call, because nothing was changed.
        if (pending.Count == 0)
        {
            _logger.LogInformation("No payslips pending distribution");
            return Result.Success;
        }

        int successCount = 0, failCount = 0;

        foreach (var workflow in pending)
        {
            // Cancellation happens only between payslips. Each payslip's changes are saved right
            // after it is processed, so earlier payslips keep their status.
            cancellationToken.ThrowIfCancellationRequested();

            // The workflow's status and history changes are only applied to tracked entities here.
            // The save below writes them.
            var result = await ProcessDistributionAsync(workflow, maxRetries, cancellationToken);
            if (result.IsError)
            {
                failCount++;
                var errors = string.Join(", ", result.Errors.Select(e => e.Description));
                _logger.LogError("Distribution failed for employee {EmpCode}: {Errors}",
                    workflow.EmployeeCode, errors);
            }
            else
            {
                successCount++;
            }

            // CancellationToken.None is used so a payslip that has already been processed still
            // gets its status and history written, even if cancellation was requested meanwhile.
            // The next pass of the loop then throws.
            await _db.SaveChangesAsync(CancellationToken.None);
        }

        _logger.LogInformation("Payslip distribution completed: {Success} sent, {Failed} failed",
            successCount, failCount);

        // Successful payslips stay saved even when this returns a failure. For example, 2 failures
        // out of 10 give "Failed to distribute 2 of 10 payslips".
        return failCount == 0
            ? Result.Success
            : Error.Failure("PayslipDistribution.PartialFailure",
                $"Failed to distribute {failCount} of {successCount + failCount} payslips");
    }

    /// <summary>
    /// Processes a single payslip distribution.
    /// </summary>
    private async Task<ErrorOr<Success>> ProcessDistributionAsync(
        PayslipWorkflow workflow, int maxRetries, CancellationToken ct)
    {
        try
        {
            // Transition from Failed back to ReadyForDistribution if needed
            if (workflow.Status == PayslipWorkflowStatus.Failed_Distribution)
            {
                // This runs first so the later MarkFailed or MarkCompleted calls start from
                // ReadyForDistribution. If the domain refuses, its errors are returned without
                // recording a failure or counting a retry.
                var retryResult = workflow.MarkReadyForDistributionRetry();
                if (retryResult.IsError)
                    return retryResult.Errors;
            }

            // Payslip data that is missing or still sealed cannot be sent.
            var sealedData = workflow.PayslipDataJson;
            // Null data and sealed data give different stored reasons. Both count as a retry and
            // return the same DataUnreadable code.
            if (sealedData == null || PayslipDataCipher.IsSealed(sealedData))
            {
                var reason = sealedData == null
                    ? $"Payslip data for employee {workflow.EmployeeCode} is no longer stored"
                    : $"Payslip data for employee {workflow.EmployeeCode} could not be decrypted on this server (it was encrypted on another machine or is damaged)";
                _logger.LogError("{Message}", reason);
                var failResult = await RecordFailureAsync(workflow, reason, maxRetries, ct);
                if (failResult.IsError)
                {
                    return failResult.Errors;
                }

                return Error.Failure("PayslipDistribution.DataUnreadable", reason);
            }

            // Generate PDF from the stored payslip data
            byte[] pdfBytes;
            try
            {
                // Only InvalidOperationException and ArgumentException are mapped to
                // PdfGenerationFailed. Any other exception reaches the outer catch and is reported
                // as an unexpected error.
                pdfBytes = _pdfGenerator.GeneratePayslipPdf(sealedData);
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
            {
                var reason = $"PDF generation failed for employee {workflow.EmployeeCode}: {ex.Message}";
                _logger.LogError(ex, "{Message}", reason);
                var failResult = await RecordFailureAsync(workflow, reason, maxRetries, ct);
                if (failResult.IsError)
                {
                    return failResult.Errors;
                }

                return Error.Failure("PayslipDistribution.PdfGenerationFailed", reason);
            }

            // Resolve the employee's email address from payslip data
            string? employeeEmail;
            try
            {
                // The JSON is parsed again here, separately from PDF generation. If employeeEmail
                // is present but not a JSON string, GetString throws InvalidOperationException,
                // which is handled by the outer catch rather than the JsonException branch.
                employeeEmail = ResolveEmployeeEmail(sealedData);
            }
            catch (System.Text.Json.JsonException ex)
            {
                var reason = $"Failed to parse payslip data for employee {workflow.EmployeeCode}";
                _logger.LogError(ex, "{Message}", reason);
                var failResult = await RecordFailureAsync(workflow, reason, maxRetries, ct);
                if (failResult.IsError)
                {
                    return failResult.Errors;
                }

                return Error.Failure("PayslipDistribution.InvalidPayslipData", reason);
            }

            // This covers a missing property, a JSON null and a blank string alike. It is returned
            // with the NotFound error type rather than Failure.
            if (string.IsNullOrWhiteSpace(employeeEmail))
            {
                var reason = $"No email address found for employee {workflow.EmployeeCode}";
                _logger.LogWarning("{Message}", reason);
                var failResult = await RecordFailureAsync(workflow, reason, maxRetries, ct);
                if (failResult.IsError)
                {
                    return failResult.Errors;
                }

                return Error.NotFound("PayslipDistribution.NoEmail", reason);
            }

            // Send email
            var emailResult = await _emailService.SendPayslipEmailAsync(
                employeeEmail, pdfBytes, workflow.EmployeeName,
                workflow.PeriodYear, workflow.PeriodMonth, ct);

            if (emailResult.IsError)
            {
                // Provider descriptions are joined with "; " and redacted before they are built
                // into the reason that is logged and stored in history.
                var errorMessage = RedactEmailAddresses(string.Join("; ",
                    emailResult.Errors.Select(e => e.Description)));
                var reason = $"Email send failed for {workflow.EmployeeCode}: {errorMessage}";
                _logger.LogError("{Message}", reason);
                var failResult = await RecordFailureAsync(workflow, reason, maxRetries, ct);
                if (failResult.IsError)
                {
                    return failResult.Errors;
                }

                // The provider's own error codes are returned, rather than a wrapper, so callers
                // see the original codes. Descriptions are redacted.
                return emailResult.Errors
                    .Select(e => Error.Custom(e.NumericType, e.Code, RedactEmailAddresses(e.Description)))
                    .ToList();
            }

            // Mark as completed
            var completeResult = workflow.MarkCompleted();
            // If the domain refuses completion, its errors are returned directly, with no failure
            // history or retry increment.
            if (completeResult.IsError)
                return completeResult.Errors;

            // OldStatus can be fixed at ReadyForDistribution because a retried workflow was moved
            // back to that state at the start of this method.
            _db.PayslipWorkflowHistories.Add(new PayslipWorkflowHistory
            {
                PayslipWorkflowId = workflow.Id,
                Timestamp = DateTimeOffset.UtcNow,
                JobName = "PayslipDistribution",
                IsError = false,
                Message = $"Payslip emailed ({workflow.EmployeeCode})",
                OldStatus = PayslipWorkflowStatus.ReadyForDistribution,
                NewStatus = PayslipWorkflowStatus.Completed
            });

            return Result.Success;
        }
        catch (OperationCanceledException)
        {
            // This is caught before the general handler so that cancellation is never recorded as
            // a failure or counted as a retry. ExecuteAsync then exits without its per-payslip
            // save.
            throw; // let cancellation propagate out of the distribution loop
        }
        catch (Exception ex)
        {
            // Exception messages may contain recipient addresses, so they are redacted before
            // being logged and stored as the reason.
            var reason = $"Unexpected error distributing payslip for {workflow.EmployeeCode}: {RedactEmailAddresses(ex.Message)}";
            _logger.LogError(ex, "{Message}", reason);
            var failResult = await RecordFailureAsync(workflow, reason, maxRetries, ct);
            if (failResult.IsError)
            {
                return failResult.Errors;
            }

            return Error.Failure("PayslipDistribution.UnexpectedError", reason);
        }
    }

    /// <summary>
    /// Records a distribution failure: marks the workflow as Failed_Distribution,
    /// increments retry count, adds a history entry, and escalates to ManualReviewRequired
    /// if maximum retries exceeded.
    /// </summary>
    private async Task<ErrorOr<Success>> RecordFailureAsync(
        PayslipWorkflow workflow, string reason, int maxRetries, CancellationToken ct)
    {
        // If the domain refuses this transition, the method returns without incrementing the retry
        // count or adding history.
        var markResult = workflow.MarkFailed(PayslipWorkflowStatus.Failed_Distribution, reason);
        if (markResult.IsError)
            return markResult.Errors;

        // The increment happens after the status change. A workflow moving from RetryCount 2 to 3
        // under a limit of 3 no longer matches the query in ExecuteAsync.
        workflow.IncrementRetry();

        _db.PayslipWorkflowHistories.Add(new PayslipWorkflowHistory
        {
            PayslipWorkflowId = workflow.Id,
            Timestamp = DateTimeOffset.UtcNow,
            JobName = "PayslipDistribution",
            IsError = true,
            Message = reason,
            OldStatus = PayslipWorkflowStatus.ReadyForDistribution,
            NewStatus = PayslipWorkflowStatus.Failed_Distribution
        });

        // On escalation a second transition and a second history row are added, so that payslip
        // gains two history entries in the same run.
        if (!workflow.CanRetry(maxRetries))
        {
            var reviewResult = workflow.MarkForManualReview(reason);
            if (reviewResult.IsError)
                return reviewResult.Errors;

            _db.PayslipWorkflowHistories.Add(new PayslipWorkflowHistory
            {
                PayslipWorkflowId = workflow.Id,
                Timestamp = DateTimeOffset.UtcNow,
                JobName = "PayslipDistribution",
                IsError = true,
                Message = $"Maximum delivery retries exceeded; manual review required",
                OldStatus = PayslipWorkflowStatus.Failed_Distribution,
                NewStatus = PayslipWorkflowStatus.ManualReviewRequired
            });
        }

        return Result.Success;
    }

    /// <summary>
    /// Extracts the employee email address from the payslip data JSON.
    /// </summary>
    private static string? ResolveEmployeeEmail(string payslipDataJson)
    {
        // JsonDocument is disposed by the using declaration. TryGetProperty is case-sensitive, so
        // the key must be exactly employeeEmail, as produced by the camelCase naming policy used
        // when payslip data is serialized during generation.
        if (string.IsNullOrWhiteSpace(payslipDataJson))
            return null;

        using var doc = System.Text.Json.JsonDocument.Parse(payslipDataJson);
        return doc.RootElement.TryGetProperty("employeeEmail", out var emailProp)
            ? emailProp.GetString()
            : null;
    }
}
