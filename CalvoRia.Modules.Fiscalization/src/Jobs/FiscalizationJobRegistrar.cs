using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Configuration;
using Hangfire;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.Fiscalization.Jobs;

/// <summary>
/// Registers fiscalization module's recurring background jobs.
/// Implements <see cref="IRecurringJobRegistrar"/> for discovery by the Hangfire
/// job registration service.
/// </summary>
public class FiscalizationJobRegistrar(IOptions<FdmsConfig> fdmsOptions) : IRecurringJobRegistrar
{
    /// <summary>
    /// Register fiscal day open, close, and outbox processing jobs.
    /// Called at application startup after Hangfire recurring job manager is available.
    /// </summary>
    public void RegisterJobs(IRecurringJobManager recurringJobManager, IConfiguration configuration)
    {
        // If the key is missing, this reads as false, so FDMS jobs are registered only when the
        // setting is explicitly true.
        var isEnabled = fdmsOptions.Value.IsEnabled;

        if (!isEnabled)
        {
            // Remove all FDMS jobs if FDMS is disabled
            recurringJobManager.RemoveIfExists("fiscal-day-open");
            // These job ids must match the ones used in AddOrUpdate below, or stale recurring jobs
            // stay scheduled after FDMS is disabled.
            recurringJobManager.RemoveIfExists("fiscal-day-close");
            recurringJobManager.RemoveIfExists("fdms-outbox-processing");
            return;
        }

        RegisterFiscalDayOpenJob(recurringJobManager, configuration);
        RegisterFiscalDayCloseJob(recurringJobManager, configuration);
        // The outbox job always uses the local time zone, not the configured FDMS time zone. With
        // a schedule of every minute, the zone has no practical effect.
        recurringJobManager.AddOrUpdate<OutboxProcessingJob>(
            "fdms-outbox-processing",
            job => job.ProcessAsync(CancellationToken.None),
            "* * * * *", // Every minute
            new RecurringJobOptions
            {
                TimeZone = TimeZoneInfo.Local
            });
    }

    /// <summary>
    /// Registers the daily fiscal day open job, by default at 6:00 AM in the configured time zone.
    /// </summary>
    private static void RegisterFiscalDayOpenJob(IRecurringJobManager recurringJobManager, IConfiguration configuration)
    {
        // Auto-open defaults to true, so it is turned off only by an explicit false value.
        var isAutoOpenEnabled = configuration.GetValue<bool>($"{FdmsConfigurationKeys.GetFullKey("AutoOpenDay")}", true);

        if (!isAutoOpenEnabled)
        {
            // A job registered on an earlier startup is removed here so that it stops firing.
            recurringJobManager.RemoveIfExists("fiscal-day-open");
            return;
        }

        var schedule = configuration.GetValue<string>(
            $"{FdmsConfigurationKeys.GetFullKey("FiscalDayOpenSchedule")}",
            "0 6 * * *"); // Cron expression: 6:00 AM daily

        // The open and close jobs both resolve the same TimeZone key. That way "0 6" and "0 23"
        // fall on the same calendar day in that zone.
        var timeZoneId = configuration.GetValue<string>($"{FdmsConfigurationKeys.GetFullKey("TimeZone")}");
        var timeZone = FdmsConfigurationKeys.ResolveTimeZone(timeZoneId);

        recurringJobManager.AddOrUpdate<FiscalDayManagementJob>(
            "fiscal-day-open",
            job => job.OpenFiscalDayAsync(CancellationToken.None),
            schedule,
            new RecurringJobOptions
            {
                TimeZone = timeZone
            });
    }

    /// <summary>
    /// Registers the daily fiscal day close job, by default at 11:00 PM (23:00) in the configured time zone.
    /// </summary>
    private static void RegisterFiscalDayCloseJob(IRecurringJobManager recurringJobManager, IConfiguration configuration)
    {
        // Auto-close also defaults to true when the key is absent.
        var isAutoCloseEnabled = configuration.GetValue<bool>($"{FdmsConfigurationKeys.GetFullKey("AutoCloseDay")}", true);

        if (!isAutoCloseEnabled)
        {
            recurringJobManager.RemoveIfExists("fiscal-day-close");
            return;
        }

        var schedule = configuration.GetValue<string>(
            $"{FdmsConfigurationKeys.GetFullKey("FiscalDayCloseSchedule")}",
            "0 23 * * *"); // Cron expression: 11:00 PM (23:00) daily

        var timeZoneId = configuration.GetValue<string>($"{FdmsConfigurationKeys.GetFullKey("TimeZone")}");
        var timeZone = FdmsConfigurationKeys.ResolveTimeZone(timeZoneId);

        recurringJobManager.AddOrUpdate<FiscalDayManagementJob>(
            "fiscal-day-close",
            job => job.CloseFiscalDayAsync(CancellationToken.None),
            schedule,
            new RecurringJobOptions
            {
                TimeZone = timeZone
            });
    }
}
