using CalvoRia.SharedKernel.Domain;

namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Represents the distribution setting for a specific channel.
/// If AccountNumber is null or empty, it is a global default.
/// </summary>
public class DistributionChannelSettings : AuditableEntity
{
    public string? AccountNumber { get; set; }
    public string Channel { get; set; } = string.Empty;
    public bool IsEnabled { get; set; }
    /// <summary>
    /// Priority and MaxRetryAttempts are zero unless set.
    /// </summary>
    public int Priority { get; set; }
    public int MaxRetryAttempts { get; set; }

    public string? EmailAddress { get; set; }
    public string? MobileNumber { get; set; }
    public string? CustomerName { get; set; }

    public string? ChannelConfigJson { get; set; }

    /// <summary>
    /// Null and empty account numbers both count as the global default row.
    /// </summary>
    public bool IsGlobalDefault => string.IsNullOrEmpty(AccountNumber);
}
