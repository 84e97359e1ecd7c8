using System.Linq;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Configuration.Jobs;
using CalvoRia.SharedKernel.Contracts.Modules;
using Hangfire;
using Microsoft.Extensions.Configuration;

namespace CalvoRia.Modules.Statements.Jobs;

/// <summary>
/// Job registrar for statements module background jobs.
/// Registers the statement generation, distribution and archival jobs.
/// </summary>
public class StatementsJobRegistrar : IRecurringJobRegistrar
{
    /// <summary>
    /// Registers all statements module background jobs.
    /// </summary>
    public void RegisterJobs(IRecurringJobManager recurringJobManager, IConfiguration configuration)
    {
        // Each registrar either adds/updates or removes its job on every call, so calling this
        // again after a configuration change brings the Hangfire schedule into line.
        RegisterStatementGenerationJob(recurringJobManager, configuration);
        RegisterStatementDistributionJobs(recurringJobManager, configuration);
        RegisterStatementArchivalJob(recurringJobManager, configuration);
    }

    /// <summary>
    /// Registers the monthly statement generation job if enabled.
    /// Reads per-job configuration from the StatementMonthlyGeneration job section.
    /// Default schedule (fallback): Monthly on the 1st at 02:00 AM (0 2 1 * *)
    /// Default state: Enabled
    /// </summary>
    private static void RegisterStatementGenerationJob(
        IRecurringJobManager recurringJobManager,
        IConfiguration configuration)
    {
        var jobType = WorkflowJobType.StatementMonthlyGeneration;
        var jobId = WorkflowJobsConfigurationKeys.GetHangfireJobId(jobType);
        var isEnabled = configuration.GetValue(
            WorkflowJobsConfigurationKeys.GetJobKey(jobType, "Enabled"),
            defaultValue: true);

        // When disabled, an existing recurring job is removed, not just left unscheduled, so
        // turning the setting off also stops a job registered by an earlier start.
        if (!isEnabled)
        {
            recurringJobManager.RemoveIfExists(jobId);
            return;
        }

        var cronExpression = configuration.GetValue(
            WorkflowJobsConfigurationKeys.GetJobKey(jobType, "CronExpression"),
            defaultValue: "0 2 1 * *");

        // The cron is read in the server's local time zone, so the default "0 2 1 * *" fires at
        // 02:00 server-local time on the 1st of each month.
        recurringJobManager.AddOrUpdate<StatementGenerationJob>(
            jobId,
            job => job.ExecuteAsync(CancellationToken.None),
            cronExpression,
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
    }

    /// <summary>
    /// Registers the statement distribution jobs — one independent recurring job
    /// per channel (PDF export and/or email), each driven by its own cron setting.
    ///
    /// <para>
    /// A channel's job is registered only when distribution is available, the
    /// master switch is on, the channel is scheduled and the channel is enabled;
    /// otherwise any existing job for that channel is removed.
    /// </para>
    /// </summary>
    private static void RegisterStatementDistributionJobs(
        IRecurringJobManager recurringJobManager,
        IConfiguration configuration)
    {
        // Clean up the legacy all-channels recurring job. The per-channel
        // jobs below are the source of truth now.
        recurringJobManager.RemoveIfExists(StatementDistributionConfigurationKeys.AllChannelsJobId);

        // Master switch gates distribution availability. Explicit value so
        // removing the setting entirely still behaves correctly.
        var masterEnabled = configuration
            .GetValue<bool?>(StatementDistributionConfigurationKeys.MasterEnabledKey) ?? true;
        // A channel is registered only when all four checks pass: availability, master switch,
        // ScheduledChannels membership and the per-channel flag. Failing any one removes that
        // channel's job.
        var available = StatementDistributionConfigurationKeys.IsDistributionAvailable(configuration);

        // Every enum value is visited, not just the scheduled ones, so a channel that drops out of
        // the schedule or config has its leftover job removed.
        foreach (var channel in Enum.GetValues<DistributionChannel>())
        {
            var jobId = StatementDistributionConfigurationKeys.ChannelJobId(channel);

            var wanted = available
                && masterEnabled
                && StatementDistributionConfigurationKeys.ScheduledChannels.Contains(channel)
                && StatementDistributionConfigurationKeys.IsChannelEnabled(configuration, channel);

            if (!wanted)
            {
                recurringJobManager.RemoveIfExists(jobId);
                continue;
            }

            // Each channel resolves its own cron, so channels fire independently; the shared
            // DistributionLock still keeps their runs from executing at the same time.
            var cron = StatementDistributionConfigurationKeys.ResolveChannelCron(configuration, channel);

            // Hangfire stores the channel as a job argument, and the "Statements via {0}" display
            // name shows it in the dashboard.
            recurringJobManager.AddOrUpdate<StatementDistributionJob>(
                jobId,
                job => job.ExecuteChannelAsync(channel, CancellationToken.None),
                cron,
                new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
        }
    }

    /// <summary>
    /// Registers the statement distribution archival job if enabled.
    /// Reads per-job configuration from the StatementDistributionArchival job section.
    /// Default schedule (fallback): 04:00 AM Daily (0 4 * * *)
    /// Default state: Enabled
    /// </summary>
    private static void RegisterStatementArchivalJob(
        IRecurringJobManager recurringJobManager,
        IConfiguration configuration)
    {
        var jobType = WorkflowJobType.StatementDistributionArchival;
        // The suffix keeps this job's id apart from the plain id for the same job type, so it does
        // not overwrite or remove another registration that uses that id.
        var jobId = WorkflowJobsConfigurationKeys.GetHangfireJobId(jobType) + "-statements";
        var isEnabled = configuration.GetValue(
            WorkflowJobsConfigurationKeys.GetJobKey(jobType, "Enabled"),
            defaultValue: true);

        // Same remove-on-disable rule as generation: Enabled defaults to true when the setting is
        // missing, so only an explicit false removes the job.
        if (!isEnabled)
        {
            recurringJobManager.RemoveIfExists(jobId);
            return;
        }

        var cronExpression = configuration.GetValue(
            WorkflowJobsConfigurationKeys.GetJobKey(jobType, "CronExpression"),
            defaultValue: "0 4 * * *");

        recurringJobManager.AddOrUpdate<StatementArchivalJob>(
            jobId,
            job => job.ExecuteAsync(CancellationToken.None),
            cronExpression,
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
    }
}
