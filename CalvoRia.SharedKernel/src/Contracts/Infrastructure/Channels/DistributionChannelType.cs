namespace CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;

/// <summary>
/// Identifies the type of a distribution channel.
/// </summary>
public enum DistributionChannelType
{
    /// <summary>
    /// Soltevik portal.
    /// </summary>
    Soltevik = 1,

    /// <summary>
    /// Email delivery.
    /// </summary>
    Email = 2,

    /// <summary>
    /// SMS delivery.
    /// </summary>
    Sms = 3,

    /// <summary>
    /// Print queue.
    /// </summary>
    Print = 4,

    /// <summary>
    /// WhatsApp delivery.
    /// </summary>
    WhatsApp = 5
}
