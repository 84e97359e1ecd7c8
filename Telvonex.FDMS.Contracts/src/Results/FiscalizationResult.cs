using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Contracts.Results;

/// <summary>
/// The outcome of a fiscalization submission: the stored, signed
/// <see cref="Receipt"/> plus the data ZIMRA issued for it.
/// </summary>
/// <param name="Receipt">The receipt, with its signature filled in.</param>
/// <param name="QrCodeUrl">The ZIMRA verification/QR code URL.</param>
/// <param name="VerificationCode">The verification code string.</param>
/// <param name="GlobalNo">The device-wide receipt counter value.</param>
/// <param name="ReceiptCounter">The per-day receipt counter value.</param>
public sealed record FiscalizationResult(
    Receipt Receipt,
    string QrCodeUrl,
    string VerificationCode,
    long GlobalNo,
    int ReceiptCounter);
