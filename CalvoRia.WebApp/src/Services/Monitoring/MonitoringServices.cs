using System.Text;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.WebApp.Services.Monitoring.Models;
using Hangfire;
using Hangfire.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using HealthCheckResult = CalvoRia.WebApp.Services.Monitoring.Models.HealthCheckResult;

namespace CalvoRia.WebApp.Services.Monitoring;

public interface IAlertService
{
    Task<List<Alert>> DetectAlertsAsync(CancellationToken cancellationToken = default);

    Task<Dictionary<AlertSeverity, int>> GetAlertStatisticsAsync(CancellationToken cancellationToken = default);
}

/// <summary>The dependency alerts GalviTia raised, plus one alert per workflow that keeps failing.</summary>
public sealed class AlertService(IGalviTiaAlertStore dependencyAlerts, IWorkflowMonitoringService workflows) : IAlertService
{
    private const int RetryThreshold = 5;

    public async Task<List<Alert>> DetectAlertsAsync(CancellationToken cancellationToken = default)
    {
        var alerts = dependencyAlerts.GetActiveAlerts().ToList();
        foreach (var failing in await workflows.GetWorkflowsWithHighRetryCountAsync(RetryThreshold, cancellationToken))
        {
            alerts.Add(new Alert
            {
                Id = $"workflow:{failing.Id}",
                Severity = AlertSeverity.Warning,
                Category = AlertCategory.Workflow,
                Title = $"{failing.WorkflowType} workflow retried {failing.RetryCount} times",
                Description = failing.LastErrorMessage ?? "No error message was recorded.",
                AffectedResource = failing.Identifier,
                RecommendedAction = "Open the workflow and run its step by hand once the cause is fixed.",
            });
        }
        return alerts.OrderByDescending(a => a.Severity).ThenByDescending(a => a.CreatedAt).ToList();
    }

    public async Task<Dictionary<AlertSeverity, int>> GetAlertStatisticsAsync(CancellationToken cancellationToken = default) =>
        (await DetectAlertsAsync(cancellationToken)).GroupBy(a => a.Severity).ToDictionary(g => g.Key, g => g.Count());
}

public interface IJobMonitoringService
{
    Task<List<JobExecutionInfo>> GetRecentJobExecutionsAsync(int count, CancellationToken cancellationToken = default);

    Task<List<RunningJobInfo>> GetRunningJobsAsync(CancellationToken cancellationToken = default);
}

/// <summary>Reads the Hangfire storage: the latest finished jobs and the ones processing now.</summary>
public sealed class JobMonitoringService(JobStorage storage) : IJobMonitoringService
{
    public Task<List<JobExecutionInfo>> GetRecentJobExecutionsAsync(int count, CancellationToken cancellationToken = default)
    {
        var api = storage.GetMonitoringApi();
        var succeeded = api.SucceededJobs(0, count).Select(j => new JobExecutionInfo
        {
            JobId = j.Key,
            JobName = Name(j.Value.Job),
            Status = "Succeeded",
            DurationMs = j.Value.TotalDuration,
            ExecutedAt = j.Value.SucceededAt is { } at ? new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc)) : DateTimeOffset.MinValue,
        });
        var failed = api.FailedJobs(0, count).Select(j => new JobExecutionInfo
        {
            JobId = j.Key,
            JobName = Name(j.Value.Job),
            Status = "Failed",
            ExecutedAt = j.Value.FailedAt is { } at ? new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc)) : DateTimeOffset.MinValue,
            ErrorMessage = j.Value.ExceptionMessage,
            ExceptionDetails = j.Value.ExceptionDetails,
        });
        return Task.FromResult(succeeded.Concat(failed).OrderByDescending(j => j.ExecutedAt).Take(count).ToList());
    }

    public Task<List<RunningJobInfo>> GetRunningJobsAsync(CancellationToken cancellationToken = default)
    {
        var api = storage.GetMonitoringApi();
        using var connection = storage.GetConnection();
        var running = api.ProcessingJobs(0, 100).Select(j =>
        {
            var recurringId = connection.GetJobParameter(j.Key, "RecurringJobId")?.Trim('"');
            return new RunningJobInfo
            {
                BackgroundJobId = j.Key,
                RecurringJobId = recurringId,
                JobName = Name(j.Value.Job),
                StartedAt = j.Value.StartedAt is { } at ? new DateTimeOffset(DateTime.SpecifyKind(at, DateTimeKind.Utc)) : null,
                ServerId = j.Value.ServerId,
                IsOneOff = recurringId is null,
            };
        });
        return Task.FromResult(running.ToList());
    }

    private static string Name(Hangfire.Common.Job? job) => job is null ? "(unknown job)" : $"{job.Type.Name}.{job.Method.Name}";
}

public interface IHealthCheckService
{
    Task<HealthCheckResult> CheckHealthAsync(CancellationToken cancellationToken = default);
}

/// <summary>Runs the registered health checks and reports them per component.</summary>
public sealed class AppHealthCheckService(HealthCheckService healthChecks) : IHealthCheckService
{
    public async Task<HealthCheckResult> CheckHealthAsync(CancellationToken cancellationToken = default)
    {
        var report = await healthChecks.CheckHealthAsync(cancellationToken);
        return new HealthCheckResult
        {
            Status = report.Status,
            Components = report.Entries.Select(e => new ComponentHealth
            {
                Name = e.Key,
                Status = e.Value.Status,
                Description = e.Value.Description,
                Exception = e.Value.Exception?.Message,
                DurationMs = (long)e.Value.Duration.TotalMilliseconds,
            }).ToList(),
        };
    }
}

public interface IReportExportService
{
    Task<byte[]> ExportDashboardToExcelAsync(CancellationToken cancellationToken = default);

    string GetDashboardExportFilename();
}

/// <summary>The dashboard's figures as a CSV sheet (opens in Excel).</summary>
public sealed class ReportExportService(IWorkflowMonitoringService workflows, IAlertService alerts, TimeProvider time) : IReportExportService
{
    public async Task<byte[]> ExportDashboardToExcelAsync(CancellationToken cancellationToken = default)
    {
        var csv = new StringBuilder("Section,Item,Value\r\n");
        void Row(string section, string item, object? value) =>
            csv.Append($"\"{section}\",\"{item.Replace("\"", "\"\"")}\",\"{value?.ToString()?.Replace("\"", "\"\"")}\"\r\n");

        foreach (var summary in await workflows.GetAllSummariesAsync(cancellationToken))
        {
            Row("Workflows", $"{summary.WorkflowType} total", summary.Summary.TotalCount);
            Row("Workflows", $"{summary.WorkflowType} failed", summary.Summary.FailedCount);
            Row("Workflows", $"{summary.WorkflowType} stuck", summary.Summary.StuckCount);
        }
        foreach (var alert in await alerts.DetectAlertsAsync(cancellationToken))
            Row("Alerts", alert.Title, alert.Severity);
        Row("Export", "Generated at (UTC)", time.GetUtcNow().ToString("u"));
        return Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(csv.ToString())).ToArray();
    }

    public string GetDashboardExportFilename() => $"calvoria-dashboard-{time.GetLocalNow():yyyyMMdd-HHmmss}.csv";
}

public interface IWorkflowDetailsService
{
    Task<PaymentWorkflow?> GetPaymentWorkflowDetailsAsync(Guid workflowId, CancellationToken cancellationToken = default);

    Task<List<PaymentWorkflowHistory>> GetPaymentWorkflowHistoryAsync(Guid workflowId, CancellationToken cancellationToken = default);
}

public sealed class WorkflowDetailsService(IDbContextFactory<PaymentsDbContext> payments) : IWorkflowDetailsService
{
    public async Task<PaymentWorkflow?> GetPaymentWorkflowDetailsAsync(Guid workflowId, CancellationToken cancellationToken = default)
    {
        await using var db = await payments.CreateDbContextAsync(cancellationToken);
        return await db.PaymentWorkflows.AsNoTracking().FirstOrDefaultAsync(w => w.Id == workflowId, cancellationToken);
    }

    public async Task<List<PaymentWorkflowHistory>> GetPaymentWorkflowHistoryAsync(Guid workflowId, CancellationToken cancellationToken = default)
    {
        await using var db = await payments.CreateDbContextAsync(cancellationToken);
        return await db.Set<PaymentWorkflowHistory>().AsNoTracking()
            .Where(h => h.PaymentWorkflowId == workflowId)
            .OrderBy(h => h.TimestampMs)
            .ToListAsync(cancellationToken);
    }
}
