/*
 * Schedules the e-invoicing jobs in Hangfire from their definitions: for each one, Register either
 * removes the job when an enabling setting is off, or adds or updates it under its job id with the
 * configured cron.
 */
using CalvoRia.Modules.EInvoicing.Jobs;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Contracts.Scheduling;
using Hangfire;
using Microsoft.Extensions.Configuration;

namespace CalvoRia.Modules.EInvoicing;

/// <summary>
/// Registers the four e-invoicing jobs with Hangfire, each on its configured cron; a job switched
/// off under <c>WorkflowJobs:EInvoicing*:Enabled</c> is removed.
/// </summary>
public sealed class EInvoicingJobRegistrar : IRecurringJobRegistrar
{
    public void RegisterJobs(IRecurringJobManager recurringJobs, IConfiguration configuration)
    {
        // Each lambda is an expression, so Hangfire records the job type and method to call later
        // instead of running anything here.
        Register<EInvoicingMasterDataJob>(recurringJobs, configuration, EInvoicingScheduledJobs.MasterData, job => job.ExecuteAsync(CancellationToken.None));
        Register<EInvoicingStandingJob>(recurringJobs, configuration, EInvoicingScheduledJobs.Standing, job => job.ExecuteAsync(CancellationToken.None));
        Register<EInvoicingCounterJob>(recurringJobs, configuration, EInvoicingScheduledJobs.Counter, job => job.ExecuteAsync(CancellationToken.None));
        Register<EInvoicingReconciliationJob>(recurringJobs, configuration, EInvoicingScheduledJobs.Reconciliation, job => job.ExecuteAsync(CancellationToken.None));
    }

    private static void Register<TJob>(
        IRecurringJobManager recurringJobs,
        IConfiguration configuration,
        ScheduledJobDefinition definition,
        System.Linq.Expressions.Expression<Func<TJob, Task>> run)
    {
        // Any enabling setting that reads false, or is missing with a false default, switches the
        // job off; a definition with no enabling settings is always scheduled.
        if (definition.EnabledWhen.Any(s => !configuration.GetValue(s.Key, s.Default)))
        {
            // Removing by id also clears a job scheduled on an earlier start, so switching it off
            // takes effect at the next registration.
            recurringJobs.RemoveIfExists(definition.JobId);
            return;
        }

        var cron = configuration.GetValue(definition.CronKey, definition.DefaultCron)!;
        // AddOrUpdate by job id replaces the stored schedule instead of adding a second job; cron
        // times are read in the server's local zone.
        recurringJobs.AddOrUpdate(definition.JobId, run, cron, new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
    }
}
