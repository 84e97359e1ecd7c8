namespace CalvoRia.Modules.Payments.Infrastructure.Soltevik;

/// <summary>
/// Resolves whether a Soltevik API "capability family" is live for this deployment.
/// </summary>
public interface ISoltevikCapabilities
{
    /// <summary>True if the capability family is known live.</summary>
    bool IsLive(string capability);

    /// <summary>
    /// Refreshes live-status of the capability families.
    /// </summary>
    Task RefreshAsync(CancellationToken cancellationToken = default);
}
