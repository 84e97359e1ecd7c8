using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.SharedKernel.Infrastructure.Configuration;

/// <summary>
/// A configuration source that reads from a JSON file with colon-separated keys
/// and transparently decrypts DPAPI-encrypted values (local-machine scope).
/// Also supports optional polling-based file-change detection.
/// Register via: <c>configurationBuilder.Add(new JsonDpapiConfigurationSource { FilePath = path })</c>
/// </summary>
public class JsonDpapiConfigurationSource : IConfigurationSource
{
    public required string FilePath { get; init; }
    public ILoggerFactory? LoggerFactory { get; init; }
    /// <summary>
    /// Used as both the due time and the period of the polling timer.
    /// </summary>
    public TimeSpan PollingInterval { get; init; } = TimeSpan.FromSeconds(30);
    /// <summary>
    /// When false, neither the watcher nor the timer starts, and the file is read only once at
    /// Load.
    /// </summary>
    public bool EnablePolling { get; init; } = true;

    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        return new JsonDpapiConfigurationProvider(this);
    }
}
