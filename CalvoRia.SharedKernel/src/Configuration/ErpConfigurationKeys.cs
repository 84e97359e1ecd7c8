/*
 * Names the ERP configuration keys under the "ErpSettings" section and builds their
 * colon-separated full paths for configuration lookup.
 */
using System.Collections.Generic;

namespace CalvoRia.SharedKernel.Configuration;

public static class ErpConfigurationKeys
{
    public const string SectionName = "ErpSettings";
    public const string ActiveProvider = "ActiveProvider";

    public const string StatementStartAccount = "StatementStartAccount";
    public const string StatementEndAccount = "StatementEndAccount";

    /// <summary>
    /// For example, GetFullKey(ActiveProvider) returns "ErpSettings:ActiveProvider".
    /// </summary>
    public static string GetFullKey(string settingKey) => $"{SectionName}:{settingKey}";

    /// <summary>
    /// Returns the three short keys, not their full section paths.
    /// </summary>
    public static IEnumerable<string> GetAllKeys() =>
        new[]
        {
            ActiveProvider,
            StatementStartAccount,
            StatementEndAccount,
        };
}
