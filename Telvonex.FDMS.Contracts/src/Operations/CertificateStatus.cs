namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>Validity state of a device certificate.</summary>
public enum CertificateStatus
{
    /// <summary>
    /// ExpiringSoon sits between Valid and Expired, so renewal can start before the certificate
    /// lapses.
    /// </summary>
    Valid,
    ExpiringSoon,
    Expired
}
