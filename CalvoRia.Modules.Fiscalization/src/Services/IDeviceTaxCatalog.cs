using Telvonex.FDMS.Contracts.Operations;
using ErrorOr;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Cached access to the configured device's own published tax catalog.
/// The catalog can change at any time, so implementations may cache it and
/// expose <see cref="Invalidate"/> for an explicit refresh.
/// </summary>
public interface IDeviceTaxCatalog
{
    /// <summary>
    /// The result is an ErrorOr, so a failed fetch is reported as an error value instead of an
    /// empty list.
    /// </summary>
    Task<ErrorOr<IReadOnlyList<TaxRate>>> GetAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Drops any cached catalog so that the next GetAsync fetches it again.
    /// </summary>
    void Invalidate();
}
