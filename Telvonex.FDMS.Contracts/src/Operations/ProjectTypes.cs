using System.Collections.Generic;

using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Enums;

using System;
using System.Linq;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// BranchAddress is required here, unlike TaxpayerDetails, where it may be null.
/// </summary>
public sealed record TaxpayerInfo(string TaxpayerName, string TaxpayerTin,
                                  string VatNumber, string BranchName,
                                  Address BranchAddress);

/// <summary>
/// Server-side packaging of a device's certificate + private key.
/// </summary>
public sealed record DeviceRegistration(int DeviceId, string CertificatePem, string PrivateKeyPem,
                                        DateTime ValidFrom, DateTime ValidTo);

/// <summary>
/// Business details associated with the device during onboarding.
/// </summary>
public sealed record TaxpayerDetails(string Name, string Tin, string VatNumber, 
                                     string DeviceSerialNo, string BranchName,
                                     Address? BranchAddress = null,
                                     string? BranchPhone = null, string? BranchEmail = null) 
{
    /// <summary>
    /// Null when BranchAddress is null. HouseNo and Street are joined by a space, then that pair,
    /// District, City and Province are joined by ", ", dropping blank parts at both levels. For
    /// example, HouseNo "12", Street "Main Rd", District empty, City "Harare" give "12 Main Rd,
    /// Harare"; with every part blank the result is an empty string, not null.
    /// </summary>
    public string? BranchAddressLine =>
        BranchAddress is null ? null :
        string.Join(", ", new[] {
        string.Join(" ", new[] { BranchAddress.HouseNo, BranchAddress.Street }.Where(p => !string.IsNullOrWhiteSpace(p))),
        BranchAddress.District, BranchAddress.City, BranchAddress.Province
    }.Where(p => !string.IsNullOrWhiteSpace(p)));
}

/// <summary>
/// Everything the device needs to become operational.
/// </summary>
/// <param name="TaxRates">Tax rates loaded at onboarding.</param>
/// <param name="OperatingMode">The mode the device operates in.</param>
/// <param name="CertificateValidTo">Certificate expiry.</param>
public sealed record DeviceConfig(
    IReadOnlyList<TaxRate> TaxRates,
    DeviceOperatingMode OperatingMode,
    DateTime CertificateValidTo,
    string QrUrl,
    TaxpayerDetails Taxpayer,
    int DayMaxHrs = 0,
    int DayEndNotificationHrs = 0)
{
    /// <summary>VAT number extracted directly from the Taxpayer details.</summary>
    public string VatNumber => Taxpayer.VatNumber;
}
