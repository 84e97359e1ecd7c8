namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Represents the result of fiscalization.
/// </summary>
public record FiscalizationResultDto
{
    /// <summary>
    /// Gets the QR code URL for the fiscalized transaction.
    /// </summary>
    public required string QrCodeUrl { get; init; }

    /// <summary>
    /// Gets the verification code.
    /// </summary>
    public required string VerificationCode { get; init; }

    /// <summary>
    /// Gets the global receipt number.
    /// </summary>
    public required long GlobalReceiptNumber { get; init; }

    /// <summary>
    /// Gets the receipt counter.
    /// </summary>
    public required int ReceiptCounter { get; init; }

    /// <summary>
    /// Gets the date and time when fiscalization occurred.
    /// </summary>
    public DateTimeOffset FiscalizedAt { get; init; }
}
