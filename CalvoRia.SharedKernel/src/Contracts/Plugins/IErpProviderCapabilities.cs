namespace CalvoRia.SharedKernel.Contracts.Plugins;

/// <summary>
/// Per-ERP-provider capabilities. When a provider has no registered value, account numbers
/// are treated as numeric and unbounded account ranges as unsupported.
/// </summary>
public interface IErpProviderCapabilities
{
    /// <summary>The provider in charge of this deployment.</summary>
    string ActiveProvider { get; }
    AccountNumberKind GetAccountNumberKind(string providerKey);

    /// <summary>Whether that provider's filtered exports can omit both the lower and the
    /// upper account-number bound at once.</summary>
    bool GetSupportsUnboundedAccountRange(string providerKey);

    /// <summary>Convenience: the active provider's own <see cref="GetAccountNumberKind"/>.</summary>
    AccountNumberKind ActiveAccountNumberKind => GetAccountNumberKind(ActiveProvider);

    /// <summary>Convenience: the active provider's own <see cref="GetSupportsUnboundedAccountRange"/>.</summary>
    bool ActiveSupportsUnboundedAccountRange => GetSupportsUnboundedAccountRange(ActiveProvider);
}

/// <summary>
/// A provider module: registers its services and declares its capabilities. Both capability
/// properties default to numeric account numbers and no unbounded range.
/// </summary>
public interface IErpProviderModule
{
    string ProviderKey { get; }
    Microsoft.Extensions.DependencyInjection.IServiceCollection RegisterServices(
        Microsoft.Extensions.DependencyInjection.IServiceCollection services,
        Microsoft.Extensions.Configuration.IConfiguration configuration);

    /// <summary>
    /// These defaults match the lookup's fallback for unknown providers, so a module overriding
    /// neither gets the same answers as an absent one.
    /// </summary>
    AccountNumberKind AccountNumberKind => AccountNumberKind.Numeric;
    bool SupportsUnboundedAccountRange => false;
}

/// <summary>
/// Capability lookup keyed by provider-module key, built from every registered
/// <see cref="IErpProviderModule"/>'s declared capabilities and the deployment's active provider.
/// </summary>
public sealed class ErpProviderCapabilities : IErpProviderCapabilities
{
    private readonly System.Collections.Generic.IReadOnlyDictionary<string, AccountNumberKind> _accountNumberKindByProvider;
    private readonly System.Collections.Generic.IReadOnlyDictionary<string, bool> _unboundedRangeByProvider;

    public ErpProviderCapabilities(
        string activeProvider,
        System.Collections.Generic.IReadOnlyDictionary<string, AccountNumberKind> accountNumberKindByProvider,
        System.Collections.Generic.IReadOnlyDictionary<string, bool>? unboundedRangeByProvider = null)
    {
        // A null active provider becomes empty, which the lookups below treat as unknown: numeric,
        // no unbounded range.
        ActiveProvider = activeProvider ?? string.Empty;
        // Kept as given, so this map's own comparer decides whether provider lookups ignore case.
        _accountNumberKindByProvider = accountNumberKindByProvider;
        // Without a range map every provider reports no unbounded range; this fallback map ignores
        // case, while a passed-in map keeps its own comparer.
        _unboundedRangeByProvider = unboundedRangeByProvider ?? new System.Collections.Generic.Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
    }

    public string ActiveProvider { get; }

    public AccountNumberKind ActiveAccountNumberKind => GetAccountNumberKind(ActiveProvider);

    public bool ActiveSupportsUnboundedAccountRange => GetSupportsUnboundedAccountRange(ActiveProvider);

    public AccountNumberKind GetAccountNumberKind(string providerKey)
    {
        // Blank or whitespace keys are never looked up; they fall back to numeric like
        // unregistered providers.
        if (string.IsNullOrWhiteSpace(providerKey))
            return AccountNumberKind.Numeric;

        return _accountNumberKindByProvider.TryGetValue(providerKey, out var kind)
            ? kind
            : AccountNumberKind.Numeric;
    }

    /// <summary>
    /// True only for a non-blank key whose entry exists and is true; a missing entry means
    /// unsupported.
    /// </summary>
    public bool GetSupportsUnboundedAccountRange(string providerKey)
        => !string.IsNullOrWhiteSpace(providerKey)
           && _unboundedRangeByProvider.TryGetValue(providerKey, out var supports) && supports;
}
