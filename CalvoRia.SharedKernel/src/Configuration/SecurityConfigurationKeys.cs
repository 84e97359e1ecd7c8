/*
 * Names the "Security" switches for remote access to the admin UI and the Hangfire dashboard, for
 * example "Security:AdminUiAllowRemote".
 */
namespace CalvoRia.SharedKernel.Configuration;

public static class SecurityConfigurationKeys
{
    public const string SectionName = "Security";

    public const string AdminUiAllowRemote = "AdminUiAllowRemote";
    public const string HangfireDashboardAllowRemote = "HangfireDashboardAllowRemote";

    public static string GetFullKey(string settingKey) => $"{SectionName}:{settingKey}";
}
