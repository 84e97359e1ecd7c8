/*
 * Builds "WorkflowJobs:{Job}:{Setting}" configuration keys and Hangfire job IDs for each
 * WorkflowJobType. GetJobSectionName is the one place where an enum value becomes a key segment.
 * The key and ID builders go through it, so any value without a case throws
 * ArgumentOutOfRangeException from each of them.
 */
namespace CalvoRia.SharedKernel.Configuration.Jobs;

/// <summary>
/// Configuration key helpers for workflow jobs. Keys follow the hierarchy:
///   WorkflowJobs:{JobType}:{SettingKey}
/// </summary>
public static class WorkflowJobsConfigurationKeys
{
    public const string SectionName = "WorkflowJobs";

    /// <summary>
    /// These eight names match WorkflowJobConfig's property names one for one.
    /// </summary>
    public const string Enabled = "Enabled";
    public const string IntervalMinutes = "IntervalMinutes";
    public const string CronExpression = "CronExpression";
    public const string MaxRetryAttempts = "MaxRetryAttempts";
    public const string RetryDelaySeconds = "RetryDelaySeconds";
    public const string TimeoutMinutes = "TimeoutMinutes";
    public const string Priority = "Priority";
    public const string UseIntervalFallback = "UseIntervalFallback";

    /// <summary>
    /// This and the two claim settings below are not included in GetJobKeys.
    /// </summary>
    public const string UseEventDrivenOutbox = "UseEventDrivenOutbox";

    public const string OrphanThresholdMinutes = "OrphanThresholdMinutes";
    public const string StaleClaimMinutes = "StaleClaimMinutes";

    public static string GetJobSectionName(WorkflowJobType jobType) => jobType switch
    {
        WorkflowJobType.PaymentIngestion => "PaymentIngestion",
        WorkflowJobType.PaymentReversalIngestion => "PaymentReversalIngestion",
        WorkflowJobType.PaymentProcessor => "PaymentProcessor",
        WorkflowJobType.FiscalDayManagement => "FiscalDayManagement",
        WorkflowJobType.StatementGeneration => "StatementGeneration",
        WorkflowJobType.StatementDistribution => "StatementDistribution",
        WorkflowJobType.WorkflowArchival => "WorkflowArchival",
        _ => throw new ArgumentOutOfRangeException(nameof(jobType), jobType, null)
    };

    /// <summary>
    /// For example, GetJobKey(PaymentProcessor, Priority) gives
    /// "WorkflowJobs:PaymentProcessor:Priority".
    /// </summary>
    public static string GetJobKey(WorkflowJobType jobType, string settingKey)
        => $"{SectionName}:{GetJobSectionName(jobType)}:{settingKey}";

    public static IEnumerable<string> GetJobKeys(WorkflowJobType jobType) => new[]
    {
        GetJobKey(jobType, Enabled),
        GetJobKey(jobType, IntervalMinutes),
        GetJobKey(jobType, CronExpression),
        GetJobKey(jobType, MaxRetryAttempts),
        GetJobKey(jobType, RetryDelaySeconds),
        GetJobKey(jobType, TimeoutMinutes),
        GetJobKey(jobType, Priority),
        GetJobKey(jobType, UseIntervalFallback)
    };

    /// <summary>
    /// For example, StatementDistribution gives "workflow-job-statementdistribution", and
    /// StatementDistributionConfigurationKeys appends "-email" and similar suffixes to it.
    /// </summary>
    public static string GetHangfireJobId(WorkflowJobType jobType)
        => $"workflow-job-{GetJobSectionName(jobType).ToLowerInvariant()}";

    /// <summary>
    /// Returns every defined enum member, so a member without a case in GetJobSectionName makes the
    /// key builders throw for it.
    /// </summary>
    public static IEnumerable<WorkflowJobType> GetAllJobTypes()
        => Enum.GetValues<WorkflowJobType>();
}
