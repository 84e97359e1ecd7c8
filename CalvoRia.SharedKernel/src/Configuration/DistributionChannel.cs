namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Supported distribution channels for statement delivery.
/// </summary>
public enum DistributionChannel
{
    /// <summary>
    /// Soltevik portal - visible in customer's Soltevik dashboard.
    /// </summary>
    Soltevik = 1,
    
    /// <summary>
    /// Email delivery (future implementation).
    /// </summary>
    Email = 2,
    
    /// <summary>
    /// SMS delivery (future implementation).
    /// </summary>
    Sms = 3,
    
    /// <summary>
    /// Print queue (future implementation).
    /// </summary>
    Print = 4,
    
    /// <summary>
    /// WhatsApp delivery (future implementation).
    /// </summary>
    WhatsApp = 5
}
