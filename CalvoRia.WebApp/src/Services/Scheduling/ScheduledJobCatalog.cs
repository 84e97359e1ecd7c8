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

    /// <summary>
    /// The recurring jobs the Payments, Fiscalization and Statements registrars add under the ids the shared
    /// configuration keys name; they bring no definitions of their own, so the page lists them with Hangfire's schedule.
    /// </summary>
    public static IReadOnlyList<ScheduledJobDefinition> EngineJobs { get; } =
    [
        Engine(WorkflowJobsConfigurationKeys.GetHangfireJobId(WorkflowJobType.PaymentIngestion), "Payment Ingestion", "Fetches new payments from Soltevik.", ScheduleGroup.Pipeline),
        Engine(WorkflowJobsConfigurationKeys.GetHangfireJobId(WorkflowJobType.PaymentReversalIngestion), "Reversal Ingestion", "Fetches payment reversals from Soltevik.", ScheduleGroup.Pipeline),
        Engine(WorkflowJobsConfigurationKeys.GetHangfireJobId(WorkflowJobType.PaymentProcessor), "Payment Processor", "Runs the stage each unfinished payment is due for: ERP receipt, fiscalisation, completion.", ScheduleGroup.Pipeline),
        Engine(SoltevikSyncConfigurationKeys.AccountSyncJobId, "Account Sync", "Pushes ERP account balances to Soltevik.", ScheduleGroup.SoltevikFeeds),
        Engine(SoltevikSyncConfigurationKeys.CurrencyRateSyncJobId, "Currency Rate Sync", "Pushes the ERP's exchange rates to Soltevik.", ScheduleGroup.SoltevikFeeds),
        Engine(SoltevikSyncConfigurationKeys.ProcessorSettlementSyncJobId, "Processor Settlement Sync", "Posts processor settlements to the ERP.", ScheduleGroup.SoltevikFeeds),
        Engine(SoltevikSyncConfigurationKeys.SyncStatusPushJobId, "Sync Status Push", "This engine's heartbeat to Soltevik's fleet page.", ScheduleGroup.SoltevikFeeds),
        Engine(CalvoRia.Modules.Payments.Jobs.PaymentsJobRegistrar.TenantConfigRefreshJobId, "Tenant Config Refresh", "Reads the tenant's configuration from Soltevik.", ScheduleGroup.Business),
        Engine(FdmsConfigurationKeys.FiscalDayOpenJobId, "Fiscal Day Open", "Opens the FDMS fiscal day.", ScheduleGroup.Business),
        Engine(FdmsConfigurationKeys.FiscalDayCloseJobId, "Fiscal Day Close", "Closes the FDMS fiscal day.", ScheduleGroup.Business),
        Engine("fdms-outbox-processing", "FDMS Outbox", "Sends queued receipts to ZIMRA.", ScheduleGroup.Business),
        .. Enum.GetValues<DistributionChannel>().Select(c => Engine(StatementDistributionConfigurationKeys.ChannelJobId(c), $"Statement Distribution · {ChannelLabel(c)}", "Delivers generated statements.", ScheduleGroup.Business)),
        Engine(WorkflowJobsConfigurationKeys.GetHangfireJobId(WorkflowJobType.WorkflowArchival) + WorkflowJobDefaults.WorkflowArchivalPaymentsSuffix, "Payment Archival", "Archives finished payment workflows.", ScheduleGroup.Business),
        Engine(WorkflowJobsConfigurationKeys.GetHangfireJobId(WorkflowJobType.WorkflowArchival) + WorkflowJobDefaults.WorkflowArchivalStatementsSuffix, "Statement Archival", "Archives finished statement workflows.", ScheduleGroup.Business),
    ];

    private static ScheduledJobDefinition Engine(string jobId, string name, string summary, ScheduleGroup group) => new()
    {
        JobId = jobId, DisplayName = name, Summary = summary, Group = group, CronKey = string.Empty, DefaultCron = string.Empty, EnabledWhen = [],
    };

    public IReadOnlyList<ScheduledJobDefinition> All { get; } =
        [StatementGeneration, .. moduleDefinitions.Where(d => d.JobId != StatementGeneration.JobId), .. EngineJobs];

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
public sealed class JobScheduleViewService(JobStorage storage, IConfiguration configuration, IRecurringJobManager jobs, IServiceProvider services)
{
    /// <summary>Starts a scheduled job now, outside its schedule.</summary>
    public void Trigger(string jobId) => jobs.Trigger(jobId);

    /// <summary>Takes a job off Hangfire's schedule; <see cref="Resume"/> puts back what the modules' settings schedule.</summary>
    public void Pause(string jobId) => jobs.RemoveIfExists(jobId);

    public void Resume()
    {
        foreach (var registrar in services.GetServices<CalvoRia.SharedKernel.Contracts.Modules.IRecurringJobRegistrar>())
            registrar.RegisterJobs(jobs, configuration);
    }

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
