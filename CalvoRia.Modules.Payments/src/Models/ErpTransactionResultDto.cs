namespace CalvoRia.Modules.Payments.Models;

/// <summary>
/// Data transfer object for payment posting result at ERP system.
/// </summary>
public record ErpTransactionResultDto(
    string ErpTransactionId,
    bool IsPosted,
    DateTimeOffset CreatedDate
);
