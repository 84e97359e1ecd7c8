using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Contracts.Models;

/// <summary>
/// Configuration for a device registered with FDMS.
/// Contains the device identity and certificate needed for secure communication.
/// </summary>
public sealed record DeviceConfiguration
{
    /// <summary>DTO containing all certificate expiry dates from FDMS.</summary>
    public required ConfigResponseData CertificateExpiry { get; init; }

    /// <summary>Current lifecycle status of the device (Pending, Active, Inactive, Production).</summary>
    public required DeviceStatus Status { get; init; }

    /// <summary>
    /// <c>true</c> when the device's own cert or the FDMS server cert is within the
    /// configured expiry warning window (default 30 days).
    /// </summary>
    public bool IsCertificateExpiringSoon { get; init; }
}
