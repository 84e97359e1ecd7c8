using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Configuration.Jobs;
using CalvoRia.SharedKernel.Contracts.Scheduling;
using CalvoRia.WebApp.Services.Integrations;
using Hangfire;
using Hangfire.Storage;
using Telvonex.Axiom.Scheduling;

namespace CalvoRia.WebApp.Services.Scheduling;

/// <summary>
/// Every schedulable job the engine knows: the engine's own workflow jobs plus the definitions the
/// modules register (each module adds its ScheduledJobDefinitions to the container).
/// </summary>
public sealed class ScheduledJobCatalog(IEnumerable<ScheduledJobDefinition> moduleDefinitions)
{
    public static ScheduledJobDefinition StatementGeneration { get; } = new()
    {
        JobId = WorkflowJobsConfigurationKeys.GetHangfireJobId(WorkflowJobType.StatementGeneration),
        DisplayName = "Statement Generation",
        Summary = "Generates the month's statements from the ERP.",
        Group = ScheduleGroup.Business,
        CronKey = WorkflowJobsConfigurationKeys.GetJobKey(WorkflowJobType.StatementGeneration, WorkflowJobsConfigurationKeys.CronExpression),
        DefaultCron = "0 2 1 * *",
        EnabledWhen = [],
    };

    public IReadOnlyList<ScheduledJobDefinition> All { get; } =
        [StatementGeneration, .. moduleDefinitions.Where(d => d.JobId != StatementGeneration.JobId)];

    public ScheduledJobDefinition? Find(string jobId) =>
        All.FirstOrDefault(d => string.Equals(d.JobId, jobId, StringComparison.OrdinalIgnoreCase));

    public static string ChannelLabel(DistributionChannel channel) => channel.ToString();
}

internal static class ScheduleDefinitions
{
    /// <summary>A flow without a definition of its own is shown with its job id and whatever Hangfire holds for it.</summary>
    public static ScheduledJobDefinition ForFlow(IntegrationFlow flow) => new()
    {
        JobId = flow.JobId,
        DisplayName = flow.Name,
        Summary = flow.Name,
        Group = flow.Managed ? ScheduleGroup.Automation : ScheduleGroup.Pipeline,
        CronKey = string.Empty,
        DefaultCron = string.Empty,
        EnabledWhen = [],
        CanToggle = !flow.Managed,
    };
}

public sealed record JobStatus(JobRunState State, string Text, string? Detail);

public sealed record PendingOneOff(string JobId, DateTimeOffset RunAt);

/// <summary>One recurring job as the schedule pages list it: its definition, the live Hangfire entry, and its settings.</summary>
public sealed record JobScheduleRow
{
    public required ScheduledJobDefinition Definition { get; init; }
    public bool IsRegistered { get; init; }
    public bool IsEnabled { get; init; }
    public string? ConfiguredCron { get; init; }
    public string? LiveCron { get; init; }
    public string? CronSetting { get; init; }
    public bool PendingSync => IsRegistered && ConfiguredCron is not null && LiveCron is not null && ConfiguredCron != LiveCron;
    public DateTimeOffset? NextRun { get; init; }
    public DateTimeOffset? LastRun { get; init; }
    public IReadOnlyList<PendingOneOff> PendingOneOffs { get; init; } = [];
    public TimeZoneInfo Zone { get; init; } = TimeZoneInfo.Local;
    public required JobStatus Status { get; init; }
    public string Sentence => ScheduleCron.Describe(LiveCron ?? ConfiguredCron);
}

/// <summary>Joins job definitions with the recurring jobs Hangfire holds and the configured schedules.</summary>
public sealed class JobScheduleViewService(JobStorage storage, IConfiguration configuration)
{
    public Task<List<JobScheduleRow>> GetRowsAsync(IEnumerable<ScheduledJobDefinition> definitions, CancellationToken cancellationToken = default)
    {
        using var connection = storage.GetConnection();
        var live = connection.GetRecurringJobs().ToDictionary(j => j.Id, StringComparer.OrdinalIgnoreCase);
        var rows = definitions.Select(d =>
        {
            live.TryGetValue(d.JobId, out var job);
            var configured = string.IsNullOrEmpty(d.CronKey) ? null : configuration[d.CronKey] ?? (d.FallbackCronKey is { } f ? configuration[f] : null) ?? d.DefaultCron;
            var state = job is null ? JobRunState.Idle
                : job.LastJobState == "Processing" ? JobRunState.Running
                : job.LastJobState == "Failed" ? JobRunState.Failed
                : job.LastJobState == "Succeeded" ? JobRunState.Succeeded
                : JobRunState.Scheduled;
            return new JobScheduleRow
            {
                Definition = d,
                IsRegistered = job is not null,
                IsEnabled = job is not null,
                ConfiguredCron = string.IsNullOrEmpty(configured) ? null : configured,
                LiveCron = job?.Cron,
                CronSetting = string.IsNullOrEmpty(d.CronKey) ? null : d.CronKey,
                NextRun = job?.NextExecution is { } next ? new DateTimeOffset(DateTime.SpecifyKind(next, DateTimeKind.Utc)) : null,
                LastRun = job?.LastExecution is { } last ? new DateTimeOffset(DateTime.SpecifyKind(last, DateTimeKind.Utc)) : null,
                Zone = job?.TimeZoneId is { } zone && TimeZoneInfo.TryFindSystemTimeZoneById(zone, out var tz) ? tz : TimeZoneInfo.Utc,
                Status = new JobStatus(state, job is null ? "Not scheduled" : state.ToString(), job?.Error),
            };
        }).ToList();
        return Task.FromResult(rows);
    }
}
