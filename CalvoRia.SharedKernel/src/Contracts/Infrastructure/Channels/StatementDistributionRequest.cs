using System;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;

/// <summary>
/// Everything a channel needs to send one account's statement for one period; the trailing optional
/// fields default to null.
/// </summary>
public record StatementDistributionRequest(
    Guid WorkflowId,
    string AccountNumber,
    int PeriodYear,
    int PeriodMonth,
    string StatementHtml,       // For email/PDF HTML render
    byte[] StatementPdf,        // The compiled PDF bytes (if needed for email attachments/Zoho upload)
    decimal OutstandingBalance,
    decimal CurrentCharges,
    DateTimeOffset StatementDate,
    string CustomerName,
    string CustomerEmail,
    string CustomerMobile,
    string? CurrencyCode = null,
    DateTimeOffset? DueDate = null,
    int? ErpPeriod = null
);
