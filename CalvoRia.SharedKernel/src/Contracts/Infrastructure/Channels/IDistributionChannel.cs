using CalvoRia.SharedKernel.Models;
using ErrorOr;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;

/// <summary>
/// Interface for distribution channels (Soltevik, Email, SMS, etc.).
/// </summary>
public interface IDistributionChannel
{
    /// <summary>
    /// Gets the channel type identifier.
    /// </summary>
    CalvoRia.SharedKernel.Configuration.DistributionChannel ChannelType { get; }
    
    /// <summary>
    /// Distributes a statement via this channel.
    /// </summary>
    /// <param name="request">The distribution request.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Distribution result.</returns>
    Task<ErrorOr<ChannelDistributionResult>> DistributeAsync(
        StatementDistributionRequest request, 
        CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if this channel is applicable for the given account.
    /// </summary>
    /// <param name="accountNumber">The account number.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if applicable.</returns>
    Task<bool> IsApplicableAsync(string accountNumber, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// The deterministic JSON delivery <b>would</b> stage for this <b>same</b>
    /// request and env: snake_case, `null` values kept, property order per the
    /// message's declaration. No message id, no database, no network — a second
    /// call is byte-identical, except the branded seal timestamp. Feeds the
    /// read-only `dispatch preview` surface and never reaches the transport.
    /// </summary>
    Task<ChannelPayloadPreview> BuildPayloadPreviewAsync(StatementDistributionRequest request, CancellationToken cancellationToken = default);
}
