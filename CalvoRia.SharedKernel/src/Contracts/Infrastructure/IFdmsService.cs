using CalvoRia.SharedKernel.Models;
using ErrorOr;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Service for interacting with Fiscal Device Management System (FDMS).
/// Handles invoice fiscalization and fiscal device communication.
/// </summary>
public interface IFdmsService
{
    /// <summary>
    /// Gets a value indicating whether FDMS functionality is enabled and configured
    /// for the tenant's account. When false, the Workflow system provides a 
    /// configurable fallback fiscalization which allows tenants to disable 
    /// FDMS while maintaining workflow queue stability.
    /// </summary>
    bool IsEnabled { get; }

    /// <summary>
    /// Fiscalizes an invoice with FDMS and returns the fiscalization details
    /// </summary>
    Task<ErrorOr<FiscalizationResultDto>> FiscalizeTransactionAsync(
        FiscalizationRequestDto fiscalizationRequest,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Finds existing fiscalization data for the given transaction by searching FDMS
    /// Used as fallback when fiscalization record is missing and submission fails
    /// </summary>
    Task<FiscalizationResultDto?> FindExistingFiscalizationAsync(
        string transactionId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Re-derives the device's current signed output for a fiscalized transaction
    /// as a <see cref="FiscalDelivery" /> variant. An unambiguous device match with
    /// verification codes and a QR code is <see cref="FiscalDelivery.Fiscalized" />;
    /// a match the device declined is <see cref="FiscalDelivery.Declined" />; no
    /// unique match — including a never-visible device — is
    /// <see cref="FiscalDelivery.PendingZimra" />; a device that is still working
    /// is <see cref="FiscalDelivery.PendingDevice" />, never a stale declined.
    /// </summary>
    /// <remarks>
    /// Used by the delivery-repair recovery mechanism that rebuilds the
    /// customer-facing QR (the ERP hit URL) from the device code: it re-derives a
    /// still-signed QR from a surviving device and falls back to a stored ERP
    /// frag only once no device holds the receipt.
    /// </remarks>
    Task<FiscalDelivery> GetFiscalDeliveryAsync(
        string transactionId,
        CancellationToken cancellationToken = default);
}
