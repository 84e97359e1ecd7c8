using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace CalvoRia.SharedKernel.Infrastructure;

public sealed class ActiveErp(IServiceProvider services, IConfiguration configuration) : IActiveErp
{
    // Provider-neutral active-ERP key, read straight from config (no ERP-module registration needed).
    private static readonly string ActiveProviderKey =
        ErpConfigurationKeys.GetFullKey("ActiveProvider");

    /// <summary>
    /// The key is read from configuration on every access rather than cached.
    /// </summary>
    public string ProviderKey => ToProviderKey(configuration[ActiveProviderKey]);

    /// <summary>
    /// The null-forgiving operator hides the fact that GetKeyedService returns null when nothing is
    /// registered under the key. Callers receive that null as is.
    /// </summary>
    public T Get<T>() where T : class => services.GetKeyedService<T>(ProviderKey)!;

    // Mirrors ErpProviderKeyConversion's canonical mapping (kept internal to the ERP module since
    // IActiveErp must not depend on it): blank/unconfigured => "None" so resolution fails clearly
    // and falls to the Noop role rather than crashing; a known case-insensitive name => canonical
    // enum name; otherwise pass the raw string through for forward compatibility.
    internal static string ToProviderKey(string? configured)
    {
        var trimmed = configured?.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return ActiveErpProvider.None.ToString();

        // Parsing is case-insensitive, so " none " becomes "None". IsDefined rejects numeric
        // strings that TryParse accepts but no member has, so an undefined "42" is passed through
        // as "42".
        return Enum.TryParse<ActiveErpProvider>(trimmed, ignoreCase: true, out var provider)
               && Enum.IsDefined(provider)
            ? provider.ToString()
            : trimmed;
    }
}
