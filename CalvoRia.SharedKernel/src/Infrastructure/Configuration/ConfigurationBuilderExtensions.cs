using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.SharedKernel.Infrastructure.Configuration;

/// <summary>
/// Extension methods for adding JSON configuration files that are automatically decrypted via DPAPI
/// </summary>
public static class ConfigurationBuilderExtensions
{
    /// <summary>
    /// Add a JSON configuration file that will be transparently decrypted using DPAPI.
    /// </summary>
    /// <param name="builder">Configuration builder</param>
    /// <param name="filePath">Path to the JSON file</param>
    /// <param name="loggerFactory">Optional logger factory for diagnostic messages</param>
    /// <param name="pollingInterval">Interval to check for file changes (default: 30 seconds). Ignored if enablePolling is false.</param>
    /// <param name="enablePolling">Enable automatic file change detection and reload (default: true)</param>
    /// <returns>Configuration builder for chaining</returns>
    public static IConfigurationBuilder AddJsonDpapiConfiguration(
        this IConfigurationBuilder builder,
        string filePath,
        ILoggerFactory? loggerFactory = null,
        TimeSpan? pollingInterval = null,
        bool enablePolling = true)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new ArgumentException("File path cannot be null or empty", nameof(filePath));
        }

        var source = new JsonDpapiConfigurationSource
        {
            FilePath = filePath,
            LoggerFactory = loggerFactory,
            PollingInterval = pollingInterval ?? TimeSpan.FromSeconds(30),
            EnablePolling = enablePolling
        };

        builder.Add(source);

        return builder;
    }
}
