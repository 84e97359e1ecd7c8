/*
 * Registers each recurring job of the module with Hangfire from configuration. Workflow jobs read
 * their switch and cron through WorkflowJobsConfigurationKeys, and every job then goes through
 * Feed, which either adds or updates the job under its id or removes it. Calling RegisterJobs
 * again after configuration changes brings Hangfire's stored jobs in line, since both branches can
 * be repeated without harm.
 */
using System.Linq.Expressions;
using CalvoRia.Modules.Payments.Features.Payments;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Configuration.Jobs;
using CalvoRia.SharedKernel.Contracts.Modules;
using Hangfire;
using Microsoft.Extensions.Configuration;

namespace CalvoRia.Modules.Payments.Jobs;

/// <summary>
/// Adds or removes the Payments module's recurring jobs on every call. Workflow jobs use the ids and crons of
/// <see cref="WorkflowJobDefaults"/> (settings <c>WorkflowJobs:{Job}:Enabled|CronExpression</c>); the Soltevik feeds use
/// their own sections (<c>AccountSync</c>, <c>CurrencyRateSync</c>, <c>ProcessorSettlementSync</c>,
/// <c>SyncStatusPush</c>, <c>TenantConfigRefresh</c>: <c>Enabled</c>, <c>Cron</c>).
/// </summary>
public class PaymentsJobRegistrar : IRecurringJobRegistrar
{
    /// <summary>
    /// Id of the tenant refresh job, which has no settings class and reads its keys directly below.
    /// </summary>
    public const string TenantConfigRefreshJobId = "tenant-config-refresh";

    public void RegisterJobs(IRecurringJobManager recurringJobManager, IConfiguration configuration)
    {
        // The CancellationToken.None in these expressions is only a placeholder: Hangfire stores
        // the call and passes its own cancellation token to CancellationToken parameters when the
        // job runs.
        Workflow<PaymentIngestionJob>(recurringJobManager, configuration, WorkflowJobType.PaymentIngestion, "",
            WorkflowJobDefaults.PaymentIngestionCron, job => job.ExecuteAsync(CancellationToken.None));
        Workflow<PaymentReversalIngestionJob>(recurringJobManager, configuration, WorkflowJobType.PaymentReversalIngestion, "",
            WorkflowJobDefaults.PaymentReversalIngestionCron, job => job.ExecuteAsync(CancellationToken.None));
        Workflow<PaymentWorkflowRunner>(recurringJobManager, configuration, WorkflowJobType.PaymentProcessor, "",
            WorkflowJobDefaults.PaymentProcessorCron, runner => runner.RunPendingAsync(CancellationToken.None));
        // Only archival appends a suffix to the workflow job id; the other three pass an empty
        // one, so their ids are the base ids.
        Workflow<PaymentArchivalJob>(recurringJobManager, configuration, WorkflowJobType.WorkflowArchival,
            WorkflowJobDefaults.WorkflowArchivalPaymentsSuffix, WorkflowJobDefaults.WorkflowArchivalPaymentsCron,
            job => job.ExecuteAsync(CancellationToken.None));

        var account = new AccountSyncSettings();
        // Bind overwrites only properties whose keys exist in the section, so missing keys keep
        // the settings class's defaults.
        configuration.GetSection(AccountSyncSettings.SectionName).Bind(account);
        Feed<AccountSyncJob>(recurringJobManager, SoltevikSyncConfigurationKeys.AccountSyncJobId, account.Enabled, account.Cron,
            job => job.ExecuteAsync(CancellationToken.None));

        var rates = new CurrencyRateSyncSettings();
        configuration.GetSection(CurrencyRateSyncSettings.SectionName).Bind(rates);
        Feed<CurrencyRateSyncJob>(recurringJobManager, SoltevikSyncConfigurationKeys.CurrencyRateSyncJobId, rates.Enabled, rates.Cron,
            job => job.ExecuteAsync(CancellationToken.None));

        var settlements = new ProcessorSettlementSyncSettings();
        configuration.GetSection(ProcessorSettlementSyncSettings.SectionName).Bind(settlements);
        Feed<ProcessorSettlementSyncJob>(recurringJobManager, SoltevikSyncConfigurationKeys.ProcessorSettlementSyncJobId,
            settlements.Enabled, settlements.Cron, job => job.ExecuteAsync(CancellationToken.None));

        var status = new SyncStatusPushSettings();
        configuration.GetSection(SyncStatusPushSettings.SectionName).Bind(status);
        Feed<SyncStatusPushJob>(recurringJobManager, SoltevikSyncConfigurationKeys.SyncStatusPushJobId, status.Enabled, status.Cron,
            job => job.ExecuteAsync(CancellationToken.None));

        // Defaults to enabled, with a cron that fires at minute 0 of every sixth hour: 00:00,
        // 06:00, 12:00 and 18:00.
        Feed<TenantConfigRefreshJob>(recurringJobManager, TenantConfigRefreshJobId,
            configuration.GetValue("TenantConfigRefresh:Enabled", true),
            configuration.GetValue("TenantConfigRefresh:Cron", "0 */6 * * *")!,
            job => job.ExecuteAsync(CancellationToken.None));
    }

    private static void Workflow<TJob>(IRecurringJobManager manager, IConfiguration configuration, WorkflowJobType type,
        string suffix, string defaultCron, Expression<Func<TJob, Task>> call)
    {
        // Both settings fall back when absent: enabled to true, cron to the caller's default.
        var enabled = configuration.GetValue(WorkflowJobsConfigurationKeys.GetJobKey(type, WorkflowJobsConfigurationKeys.Enabled), true);
        var cron = configuration.GetValue(WorkflowJobsConfigurationKeys.GetJobKey(type, WorkflowJobsConfigurationKeys.CronExpression), defaultCron)!;
        Feed(manager, WorkflowJobsConfigurationKeys.GetHangfireJobId(type) + suffix, enabled, cron, call);
    }

    private static void Feed<TJob>(IRecurringJobManager manager, string jobId, bool enabled, string cron, Expression<Func<TJob, Task>> call)
    {
        // A disabled job is removed rather than skipped, so a job registered by an earlier call
        // stops firing; RemoveIfExists does nothing when the id is absent.
        if (!enabled)
        {
            manager.RemoveIfExists(jobId);
            return;
        }

        // Crons are evaluated in the server's local time zone, not UTC.
        manager.AddOrUpdate(jobId, call, cron, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
    }
}
