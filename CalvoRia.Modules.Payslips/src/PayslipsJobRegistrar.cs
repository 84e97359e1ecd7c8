using CalvoRia.Modules.Payslips.Jobs;
using CalvoRia.SharedKernel.Contracts.Modules;
using Hangfire;
using Microsoft.Extensions.Configuration;

namespace CalvoRia.Modules.Payslips;

/// <summary>
/// Registers the Payslips module's recurring jobs with Hangfire. Both automatic
/// jobs are off by default — payslip generation is bound to ERP vendor plugins
/// and pulls employee PII, so registering them is an explicit opt-in.
/// </summary>
public sealed class PayslipsJobRegistrar : IRecurringJobRegistrar
{
    public const string GenerationJobId = "payslip-generation";
    public const string DistributionJobId = "payslip-distribution";
    public const string DataPurgeJobId = "payslip-data-purge";

    public void RegisterJobs(IRecurringJobManager recurringJobs, IConfiguration configuration)
    {
        RegisterGenerationJob(recurringJobs, configuration);
        RegisterDistributionJob(recurringJobs, configuration);
        RegisterDataPurgeJob(recurringJobs, configuration);
    }

    private static void RegisterGenerationJob(IRecurringJobManager recurringJobs, IConfiguration configuration)
    {
        var enabled = configuration.GetValue("WorkflowJobs:PayslipGeneration:Enabled", false);
        if (!enabled)
        {
            recurringJobs.RemoveIfExists(GenerationJobId);
            return;
        }

        var cron = configuration.GetValue("WorkflowJobs:PayslipGeneration:CronExpression", "0 2 1 * *")!;
        recurringJobs.AddOrUpdate<PayslipGenerationJob>(
            GenerationJobId,
            job => job.ExecuteAsync(CancellationToken.None),
            cron,
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
    }

    private static void RegisterDistributionJob(IRecurringJobManager recurringJobs, IConfiguration configuration)
    {
        var enabled = configuration.GetValue("WorkflowJobs:PayslipDistribution:Enabled", false);
        if (!enabled)
        {
            recurringJobs.RemoveIfExists(DistributionJobId);
            return;
        }

        var cron = configuration.GetValue("WorkflowJobs:PayslipDistribution:CronExpression", "0 3 * * *")!;
        recurringJobs.AddOrUpdate<PayslipDistributionJob>(
            DistributionJobId,
            job => job.ExecuteAsync(CancellationToken.None),
            cron,
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
    }

    private static void RegisterDataPurgeJob(IRecurringJobManager recurringJobs, IConfiguration configuration)
    {
        // Unlike generation/distribution, this is always registered — it is the
        // standing guarantee that a delivered payslip's pay data does not stay
        // at rest, independent of whether the operator has turned on automatic
        // generation and distribution. It runs on a fixed cadence rather than
        // needing its own toggle.
        var cron = configuration.GetValue("WorkflowJobs:PayslipDataPurge:CronExpression", "0 4 * * *")!;
        recurringJobs.AddOrUpdate<PayslipDataPurgeJob>(
            DataPurgeJobId,
            job => job.ExecuteAsync(CancellationToken.None),
            cron,
            new RecurringJobOptions { TimeZone = TimeZoneInfo.Local });
    }
}
