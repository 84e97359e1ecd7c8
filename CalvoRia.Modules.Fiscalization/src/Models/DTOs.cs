/*
 * Immutable records pair a transaction's amount, currency, date and optional details with a fiscal
 * identifier, signature and date.
 */
namespace CalvoRia.Modules.Fiscalization.Models;
/// <summary>
/// The nullable members may be null, and AdditionalFiscalData holds arbitrary key-value pairs.
/// </summary>
public record FiscalizationRequestDto(
    string TransactionId,
    decimal Amount,
    string Currency,
    DateTimeOffset TransactionDate,
    string? CustomerReference,
    string? Description,
    Dictionary<string, object>? AdditionalFiscalData);

public record FiscalizationResultDto(
    string FiscalId,
    string FiscalSignature,
    string? FiscalReceiptUrl,
    DateTimeOffset FiscalizationDate);
