/*
 * Maps state and severity names to styles. Readiness matches "Ready" and "Blocked" exactly and
 * case-sensitively, and any other state falls to the warning style. Severity matches "critical"
 * and "warning"; anything else gets muted text.
 */
using Telvonex.Axiom.Components.Layout;

namespace CalvoRia.WebApp.Components.Shared;

/// <summary>Classes, icons and formats shared by the configuration pages (keyed by readiness and severity names).</summary>
public static class UiStyleHelpers
{
    public static string ReadinessCardClass(string state) => state switch
    {
        "Ready" => "border-success/30",
        "Blocked" => "border-danger/30",
        _ => "border-warning/30",
    };

    public static string ReadinessIconColor(string state) => state switch
    {
        "Ready" => "text-success",
        "Blocked" => "text-danger",
        _ => "text-warning",
    };

    public static string ReadinessIcon(string state) => state switch
    {
        "Ready" => "check-circle",
        "Blocked" => "x-circle",
        _ => "warning",
    };

    public static Badge.BadgeVariant ReadinessBadgeVariant(string state) => state switch
    {
        "Ready" => Badge.BadgeVariant.Success,
        "Blocked" => Badge.BadgeVariant.Danger,
        _ => Badge.BadgeVariant.Warning,
    };

    /// <summary>Icon names are Phosphor names; a "ph-" prefix is dropped.</summary>
    public static string ToPhosphorIcon(string icon) => icon.StartsWith("ph-", StringComparison.Ordinal) ? icon[3..] : icon;

    public static string ActionIconClass(string severity) => severity switch
    {
        "critical" => "text-danger",
        "warning" => "text-warning",
        _ => "text-text-muted",
    };

    /// <summary>
    /// The value is converted to the process's local time zone before formatting. For example,
    /// 14:05 UTC on a UTC+2 host shows as 16:05, with the date taken in that zone.
    /// </summary>
    public static string FormatTimestamp(DateTimeOffset at) => at.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
}
