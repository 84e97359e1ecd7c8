/*
 * Declares the module's four schedules as static definitions. The registrar reads each one's job
 * id, cron key, default cron and enabling setting, and the service registrar adds every entry of
 * All as a singleton. Each enabling setting defaults to true, so a job runs unless configuration
 * turns it off.
 */
using CalvoRia.Modules.EInvoicing.Configuration;
using CalvoRia.SharedKernel.Contracts.Scheduling;

namespace CalvoRia.Modules.EInvoicing;

/// <summary>
/// Scheduled work the E-Invoicing module declares, so it shows on the Jobs page: master data
/// hourly, account standing every five minutes, counter payments every minute, reconciliation
/// nightly. Each skips quietly while no council is linked.
/// </summary>
public static class EInvoicingScheduledJobs
{
    /// <summary>
    /// "0 * * * *" fires at minute zero of every hour unless MasterDataJobCron overrides it.
    /// </summary>
    public static ScheduledJobDefinition MasterData { get; } = new()
    {
        JobId = EInvoicingConfigurationKeys.MasterDataJobId,
        DisplayName = "E-Invoicing Master Data",
        Summary = "Pushes payment providers, products and buyers that changed to the e-invoicing platform.",
        Group = ScheduleGroup.Business,
        CronKey = EInvoicingConfigurationKeys.MasterDataJobCron,
        DefaultCron = "0 * * * *",
        EnabledWhen = [new EnablingSetting(EInvoicingConfigurationKeys.MasterDataJobEnabled, true)],
    };

    public static ScheduledJobDefinition Standing { get; } = new()
    {
        JobId = EInvoicingConfigurationKeys.StandingJobId,
        DisplayName = "E-Invoicing Account Standing",
        Summary = "Pushes account standings the ERP change log reports to the e-invoicing platform.",
        Group = ScheduleGroup.Business,
        CronKey = EInvoicingConfigurationKeys.StandingJobCron,
        DefaultCron = "*/5 * * * *",
        EnabledWhen = [new EnablingSetting(EInvoicingConfigurationKeys.StandingJobEnabled, true)],
    };

    /// <summary>
    /// "* * * * *" fires every minute, the shortest default of the four.
    /// </summary>
    public static ScheduledJobDefinition Counter { get; } = new()
    {
        JobId = EInvoicingConfigurationKeys.CounterJobId,
        DisplayName = "E-Invoicing Counter Payments",
        Summary = "Pulls fiscalised counter documents, posts them to the ERP counter ledger and reports each status back.",
        Group = ScheduleGroup.Business,
        CronKey = EInvoicingConfigurationKeys.CounterJobCron,
        DefaultCron = "* * * * *",
        EnabledWhen = [new EnablingSetting(EInvoicingConfigurationKeys.CounterJobEnabled, true)],
    };

    /// <summary>
    /// "30 1 * * *" fires once a day at 01:30, which the registrar reads in the server's local time
    /// zone.
    /// </summary>
    public static ScheduledJobDefinition Reconciliation { get; } = new()
    {
        JobId = EInvoicingConfigurationKeys.ReconciliationJobId,
        DisplayName = "E-Invoicing Counter Reconciliation",
        Summary = "Compares yesterday's received, ERP and platform counter totals and stores the report.",
        Group = ScheduleGroup.Business,
        CronKey = EInvoicingConfigurationKeys.ReconciliationJobCron,
        DefaultCron = "30 1 * * *",
        EnabledWhen = [new EnablingSetting(EInvoicingConfigurationKeys.ReconciliationJobEnabled, true)],
    };

    /// <summary>
    /// Static initializers run in textual order, so All must stay below the four properties; placed
    /// above them, it would capture nulls.
    /// </summary>
    public static IReadOnlyList<ScheduledJobDefinition> All { get; } = [MasterData, Standing, Counter, Reconciliation];
}
