namespace CalvoRia.Modules.Payments.Models;

/// <summary>
/// Data transfer object for fiscalization updates from the ERP system.
/// </summary>
public record FiscalizationUpdateDto(
    string FiscalId,
    string FiscalSignature,
    string FiscalReceiptUrl,
    DateTimeOffset FiscalizationDate
);
