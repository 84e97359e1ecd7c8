using CalvoRia.SharedKernel.Contracts.Scheduling;

namespace CalvoRia.Modules.Payslips;

/// <summary>
/// Scheduled work the Payslips module declares to Core, so it shows up on the
/// unified Jobs page. Generation and distribution are opt-in — payslip
/// generation is bound to ERP vendor plugins and pulls employee PII, so they
/// stay off until an operator turns them on there.
/// </summary>
public static class PayslipsScheduledJobs
{
    public static ScheduledJobDefinition Generation { get; } = new()
    {
        JobId = PayslipsJobRegistrar.GenerationJobId,
        DisplayName = "Payslip Generation",
        Summary = "Generates payslips from the ERP's payroll.",
        Group = ScheduleGroup.Business,
        CronKey = "WorkflowJobs:PayslipGeneration:CronExpression",
        DefaultCron = "0 2 1 * *",
        EnabledWhen = [new EnablingSetting("WorkflowJobs:PayslipGeneration:Enabled", false)],
    };

    public static ScheduledJobDefinition Distribution { get; } = new()
    {
        JobId = PayslipsJobRegistrar.DistributionJobId,
        DisplayName = "Payslip Distribution",
        Summary = "Emails generated payslips to employees.",
        Group = ScheduleGroup.Business,
        CronKey = "WorkflowJobs:PayslipDistribution:CronExpression",
        DefaultCron = "0 3 * * *",
        EnabledWhen = [new EnablingSetting("WorkflowJobs:PayslipDistribution:Enabled", false)],
    };

    public static ScheduledJobDefinition DataPurge { get; } = new()
    {
        JobId = PayslipsJobRegistrar.DataPurgeJobId,
        DisplayName = "Payslip Data Purge",
        Summary = "Clears delivered payslips' pay data after the retention window, and encrypts any left in plaintext.",
        Group = ScheduleGroup.Business,
        CronKey = "WorkflowJobs:PayslipDataPurge:CronExpression",
        DefaultCron = "0 4 * * *",
        EnabledWhen = [],
        CanToggle = false,
        ToggleNote = "Runs whenever Payslips is on. How long a delivered payslip's data is kept is Payslips Data Retention (Days) under Configuration > Payslips (30 by default; 0 clears it as soon as it is sent).",
    };

    public static IReadOnlyList<ScheduledJobDefinition> All { get; } = [Generation, Distribution, DataPurge];
}
