/*
 * Immutable description of one scheduled job: its identity and display text, a cron setting key
 * with a default expression, the enabling settings, and toggle, restart and time-zone options.
 */
using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.SharedKernel.Contracts.Scheduling;

public sealed record ScheduledJobDefinition
{
    public required string JobId { get; init; }
    public required string DisplayName { get; init; }
    public required string Summary { get; init; }
    public required ScheduleGroup Group { get; init; }
    public required string CronKey { get; init; }
    /// <summary>
    /// Optional and stays null when not initialized, unlike the required CronKey.
    /// </summary>
    public string? FallbackCronKey { get; init; }
    public required string DefaultCron { get; init; }
    /// <summary>
    /// Statement jobs only: the distribution channel their statement's channel setting
    /// resolves against.
    /// </summary>
    public DistributionChannel? StatementChannel { get; init; }
    public required IReadOnlyList<EnablingSetting> EnabledWhen { get; init; }
    /// <summary>
    /// Defaults to true unless an initializer sets it; Zone below likewise defaults to ServerLocal.
    /// </summary>
    public bool CanToggle { get; init; } = true;
    public string? ToggleNote { get; init; }
    public bool RequiresRestart { get; init; }
    public ScheduleZoneSource Zone { get; init; } = ScheduleZoneSource.ServerLocal;
    public string? SharedScheduleNote { get; init; }
}
