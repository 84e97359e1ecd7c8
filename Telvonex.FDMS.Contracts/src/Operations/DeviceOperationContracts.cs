using Telvonex.FDMS.Contracts.Models.Enums;
using System;
using System.Collections.Generic;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>Cached taxpayer + configuration data.</summary>
public sealed record CachedDeviceConfig(
    TaxpayerDetails Taxpayer,
    string BranchAddressLine,
    DeviceOperatingMode OperatingMode,
    DateTime? CertificateValidTo,
    int DayMaxHrs,
    int DayEndNotificationHrs,
    DateTime RefreshedAt);

/// <summary>Tax rate with validity period.</summary>
public sealed record TaxRate(
    int TaxId,
    string TaxName,
    decimal? TaxPercent,
    DateTime ValidFrom,
    DateTime? ValidTo,
    string? PosTaxCode = null);

/// <summary>Result of a certificate renewal.</summary>
public sealed record CertificateRenewal(
    string CertificatePem,
    string PrivateKeyPem,
    DateTime ValidFrom,
    DateTime ValidTo,
    string OperationId);

/// <summary>Status of a certificate's validity.</summary>
public sealed record CertificateValidityStatus(
    bool IsValid,
    int DaysUntilExpiry,
    CertificateStatus Status,
    DateTime ValidFrom,
    DateTime ValidTo);


/// <summary>Server certificates retrieved from the upstream FDMS.</summary>
public sealed record ServerCertificateResult(
    IReadOnlyList<string> Certificates,
    DateTime CertificateValidTill);
