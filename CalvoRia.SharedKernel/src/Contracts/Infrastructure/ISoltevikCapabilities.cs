namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// The cached, fail-closed capability view over Soltevik's sync-capability surface.
/// </summary>
/// <remarks>
/// Lifetime is singleton and read-only: tenant instances consult it but never write it.
/// Unknown, malformed, absent, or unavailable ⇒ <see cref="IsLive" /> returns false for
/// every capability. No particular threading contract — implementations decide.
/// </remarks>
public interface ISoltevikCapabilities
{
    /// <summary>
    /// True only when the capability capsule has been fetched and the named capability is
    /// true. False for unknown, malformed, absent, or unavailable.
    /// </summary>
    bool IsLive(string capability);

    /// <summary>
    /// Refreshes the capability capsule from Soltevik. Never throws — failure flips
    /// <see cref="IsLive" /> to false for every capability.
    /// </summary>
    Task RefreshAsync(CancellationToken cancellationToken = default);
}
