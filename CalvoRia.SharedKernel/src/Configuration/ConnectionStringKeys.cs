using System.Collections.Generic;

namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Centralized connection string keys - single source of truth for all services.
/// Uses "DefaultConnection" for consistency with appsettings.json.
/// </summary>
public static class ConnectionStringKeys
{
    /// <summary>
    /// Main database connection string - standardized across all services.
    /// Note: Using "DefaultConnection" for consistency with appsettings.json.
    /// </summary>
    public const string DefaultConnection = "DefaultConnection";

    /// <summary>
    /// Gets all connection string keys defined in this class.
    /// Useful for validation/iteration scenarios.
    /// </summary>
    public static IEnumerable<string> GetAllKeys() => new[] { DefaultConnection };
}
