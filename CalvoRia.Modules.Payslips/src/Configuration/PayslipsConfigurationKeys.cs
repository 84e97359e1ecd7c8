/*
 * Holds the configuration key paths, job identifiers and default values that the payslip module
 * and its scheduled jobs read.
 */
namespace CalvoRia.Modules.Payslips.Configuration;

public static class PayslipsConfigurationKeys
{
    public const string ModuleEnabled = "Modules:Payslips:Enabled";
    public const string DistributionMaxRetries = "PayslipDistribution:MaxRetries";
    /// <summary>
    /// Number of days to retain raw payslip data after distribution, before
    /// the compaction job clears it. Defaults to <see cref="DefaultDataRetentionDays"/>.
    /// </summary>
    public const string DataRetentionDays = "Payslips:DataRetentionDays";
    public const int DefaultDataRetentionDays = 30;
    public const string GenerationJobEnabled = "WorkflowJobs:PayslipGeneration:Enabled";
    public const string GenerationJobCronExpression = "WorkflowJobs:PayslipGeneration:CronExpression";
    public const string DistributionJobEnabled = "WorkflowJobs:PayslipDistribution:Enabled";
    public const string DistributionJobCronExpression = "WorkflowJobs:PayslipDistribution:CronExpression";
    public const string DataPurgeJobCronExpression = "WorkflowJobs:PayslipDataPurge:CronExpression";
    /// <summary>
    /// Five-field cron value: minute 0, hour 4, every day of the month, every month, every weekday.
    /// </summary>
    public const string DefaultDataPurgeCron = "0 4 * * *"; // 4 AM daily
    
    /// <summary>
    /// Identifiers for the generation, distribution and data-purge jobs, which pair with the
    /// enabled and cron keys above.
    /// </summary>
    public const string GenerationJobId = "payslip-generation";
    public const string DistributionJobId = "payslip-distribution";
    public const string DataPurgeJobId = "payslip-data-purge";
}
