using CalvoRia.SharedKernel.Configuration.Jobs;
using Microsoft.Extensions.Configuration;

namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Per-channel scheduling for statement distribution.
///
/// Key layout:
///
///   StatementDistribution:Channels:Soltevik:Enabled        (default: true)
///   StatementDistribution:Channels:Soltevik:CronExpression
///   StatementDistribution:Channels:Email:Enabled         (default: false)
///   StatementDistribution:Channels:Email:CronExpression
///   StatementDistribution:Channels:Sms:Enabled           (default: false)
///   StatementDistribution:Channels:Sms:CronExpression
///
/// A channel's CronExpression, when set, applies only to that channel. A
/// channel without its own CronExpression falls back to the job-level
/// CronExpression and then to "0 3 * * *".
/// </summary>
public static class StatementDistributionConfigurationKeys
{
    /// <summary>Section root for per-channel distribution config.</summary>
    public const string ChannelsSection = "StatementDistribution:Channels";

    public const string Enabled = "Enabled";
    public const string CronExpression = "CronExpression";

    /// <summary>Module-owned global gate; defaults true.</summary>
    public const string PaymentsModuleEnabledKey = "Modules:Payments:Enabled";

    /// <summary>
    /// Uses the enum member name, e.g. Email gives "StatementDistribution:Channels:Email:Enabled".
    /// Renaming a member moves its keys and per-channel job ID.
    /// </summary>
    public static string ChannelKey(DistributionChannel channel, string setting)
        => $"{ChannelsSection}:{channel}:{setting}";

    public static string ChannelEnabledKey(DistributionChannel channel)
        => ChannelKey(channel, Enabled);

    public static string ChannelCronKey(DistributionChannel channel)
        => ChannelKey(channel, CronExpression);

    /// <summary>
    /// Soltevik publish defaults on; email and SMS default off until an
    /// operator explicitly enables them.
    /// </summary>
    public static bool ChannelEnabledByDefault(DistributionChannel channel) => channel switch
    {
        DistributionChannel.Soltevik => true,
        DistributionChannel.Email => false,
        DistributionChannel.Sms => false,
        _ => false
    };

    /// <summary>
    /// Hangfire job ID of the whole statement distribution job; the
    /// per-channel job IDs are derived from it.
    /// </summary>
    public static string AllChannelsJobId
        => WorkflowJobsConfigurationKeys.GetHangfireJobId(WorkflowJobType.StatementDistribution);

    /// <summary>
    /// One recurring Hangfire job ID per distribution channel.
    /// </summary>
    public static string ChannelJobId(DistributionChannel channel)
        => AllChannelsJobId + "-" + channel.ToString().ToLowerInvariant();

    /// <summary>Job-level Enabled key.</summary>
    public static string MasterEnabledKey
        => WorkflowJobsConfigurationKeys.GetJobKey(WorkflowJobType.StatementDistribution, Enabled);

    /// <summary>
    /// Resolves to "WorkflowJobs:StatementDistribution:CronExpression", the job-level key, not one
    /// under the Channels section.
    /// </summary>
    public static string FallbackCronKey
        => WorkflowJobsConfigurationKeys.GetJobKey(WorkflowJobType.StatementDistribution, CronExpression);

    /// <summary>
    /// A missing key counts as enabled, so only an explicit false turns distribution off.
    /// </summary>
    public static bool IsDistributionAvailable(IConfiguration configuration) =>
        configuration.GetValue(PaymentsModuleEnabledKey, true);

    /// <summary>
    /// Absence of a Channels:{Channel}:Enabled value defers to
    /// ChannelEnabledByDefault — only an explicitly stored boolean
    /// overrides it.
    /// </summary>
    public static bool IsChannelEnabled(IConfiguration configuration, DistributionChannel channel)
    {
        // The nullable read keeps "absent" apart from false. A plain bool read would turn a
        // missing key into false and override the channel default.
        var stored = configuration.GetValue<bool?>(ChannelEnabledKey(channel));
        return stored ?? ChannelEnabledByDefault(channel);
    }

    /// <summary>
    /// Per-channel cron wins; otherwise the job-level CronExpression, and
    /// finally the code default "0 3 * * *".
    /// </summary>
    public static string ResolveChannelCron(IConfiguration configuration, DistributionChannel channel)
    {
        // Blank values are skipped at each level and the chosen value is trimmed, so a channel
        // cron of " " still falls back. The last default equals
        // WorkflowJobDefaults.StatementDistributionCron.
        return NonBlank(configuration[ChannelCronKey(channel)])
               ?? NonBlank(configuration[FallbackCronKey])
               ?? "0 3 * * *";
    }

    private static string? NonBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Every channel the distribution worker schedules.
    /// </summary>
    public static IReadOnlyList<DistributionChannel> ScheduledChannels { get; } = new[]
    {
        DistributionChannel.Soltevik,
        DistributionChannel.Email,
        DistributionChannel.Sms
    };
}
