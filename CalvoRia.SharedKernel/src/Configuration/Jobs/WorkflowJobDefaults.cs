namespace CalvoRia.SharedKernel.Configuration.Jobs;

/// <summary>
/// Code defaults for workflow job schedules. Configuration may override
/// these values; code defaults stay the fallback.
/// </summary>
public static class WorkflowJobDefaults
{
    /// <summary>
    /// Every 5 minutes, as is reversal ingestion. The processor runs every 15.
    /// </summary>
    public const string PaymentIngestionCron = "*/5 * * * *";
    public const string PaymentReversalIngestionCron = "*/5 * * * *";
    public const string PaymentProcessorCron = "*/15 * * * *";
    /// <summary>
    /// Minute 0, hour 2, day-of-month 1, i.e. 02:00 on the first of each month.
    /// </summary>
    public const string StatementGenerationCron = "0 2 1 * *";
    /// <summary>
    /// Daily at 03:00, the same as the last fallback in
    /// StatementDistributionConfigurationKeys.ResolveChannelCron.
    /// </summary>
    public const string StatementDistributionCron = "0 3 * * *";

    /// <summary>
    /// Archival has no default cron in <see cref="CronFor"/>; these are
    /// readable daily anchors for its payment and statement runs.
    /// </summary>
    public const string WorkflowArchivalPaymentsCron = "0 2 * * *";
    public const string WorkflowArchivalStatementsCron = "0 4 * * *";
    public const string WorkflowArchivalPaymentsSuffix = "-payments";
    public const string WorkflowArchivalStatementsSuffix = "-statements";

    /// <summary>
    /// Null means no code default for that job type, and callers must handle it. A WorkflowJobType
    /// value without a case here throws ArgumentOutOfRangeException.
    /// </summary>
    public static string? CronFor(WorkflowJobType jobType) => jobType switch
    {
        WorkflowJobType.PaymentIngestion => PaymentIngestionCron,
        WorkflowJobType.PaymentReversalIngestion => PaymentReversalIngestionCron,
        WorkflowJobType.PaymentProcessor => PaymentProcessorCron,
        WorkflowJobType.StatementGeneration => StatementGenerationCron,
        WorkflowJobType.StatementDistribution => StatementDistributionCron,
        WorkflowJobType.WorkflowArchival => null,
        WorkflowJobType.FiscalDayManagement => null,
        _ => throw new ArgumentOutOfRangeException(nameof(jobType), jobType, null)
    };
}
