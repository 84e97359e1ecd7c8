/*
 * Declares the link states and the service contract for linking to the platform, checking the link
 * and unlinking.
 */
using ErrorOr;

namespace CalvoRia.Modules.EInvoicing.Link;

/// <summary>Where the link stands.</summary>
public enum EInvoicingLinkState
{
    /// <summary>
    /// NotLinked is 0, so it is the default of an unset state.
    /// </summary>
    NotLinked = 0,
    Linked = 1,
    Revoked = 2,
    Unreachable = 3,
}
/// <summary>
/// Only LinkAsync can report failure through ErrorOr. Status and unlink calls return plainly.
/// </summary>
public interface IEInvoicingLinkService
{
    Task<ErrorOr<EInvoicingLinkStatus>> LinkAsync(string activationCode, CancellationToken cancellationToken = default);
    Task<EInvoicingLinkStatus> GetStatusAsync(CancellationToken cancellationToken = default);
    Task UnlinkAsync(CancellationToken cancellationToken = default);
}
