namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Represents fiscalization update data.
/// </summary>
public record FiscalizationUpdateDto
{
    /// <summary>
    /// Gets the bill number.
    /// </summary>
    public string BillNo { get; init; } = string.Empty;

    /// <summary>
    /// Gets the QR code URL.
    /// </summary>
    public string QrCodeUrl { get; init; } = string.Empty;

    /// <summary>
    /// Gets the verification code.
    /// </summary>
    public string VerificationCode { get; init; } = string.Empty;

    /// <summary>
    /// Gets the payment identifier.
    /// </summary>
    public Guid? PaymentId { get; init; }
}
