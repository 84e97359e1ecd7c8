using CalvoRia.SharedKernel.Contracts.Services;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Extensions.DependencyInjection;

namespace CalvoRia.SharedKernel.Infrastructure.Security;

/// <summary>
/// Extension methods for data protection configuration
/// </summary>
public static class DataProtectionExtensions
{
    /// <summary>
    /// Adds data protection infrastructure for secret encryption, with keys persisted to the file system
    /// </summary>
    /// <param name="services">Service collection</param>
    /// <param name="keysPath">Directory path for persisting encryption keys</param>
    /// <param name="appName">Application name for data protection discriminator</param>
    /// <returns>Service collection for chaining</returns>
    public static IServiceCollection AddSharedDataProtection(
        this IServiceCollection services,
        string keysPath,
        string appName = "CalvoRia")
    {
        // Ensure keys directory exists
        Directory.CreateDirectory(keysPath);

        // Stored ciphertext is readable only with the keys in this directory and the same
        // application name. Losing the directory or changing appName makes existing protected
        // secrets undecryptable.
        services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(keysPath))
            .SetApplicationName(appName);

        // Singleton is enough because the service holds one protector created once from the
        // provider.
        services.AddSingleton<ISecretProtectionService, SecretProtectionService>();

        return services;
    }
}
