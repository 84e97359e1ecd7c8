namespace Telvonex.FDMS.Contracts.Configuration;

/// <summary>
/// Configuration options for device certificate management.
/// </summary>
public sealed class CertificateOptions
{
    /// <summary>
    /// Number of days before certificate expiry to emit a
    /// <see cref="FdmsCertificateExpiringEvent"/>. Default: 30 days.
    /// </summary>
    public int ExpiryWarningDays { get; set; } = 30;
}
