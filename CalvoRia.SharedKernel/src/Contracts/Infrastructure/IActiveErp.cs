namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Resolves ERP provider implementations at runtime based on the configured provider key.
/// </summary>
public interface IActiveErp
{
    /// <summary>
    /// The key of the provider whose services Get&lt;T&gt; resolves.
    /// </summary>
    string ProviderKey { get; }

    /// <summary>Resolve the requested service for the active provider.</summary>
    T Get<T>() where T : class;
}
