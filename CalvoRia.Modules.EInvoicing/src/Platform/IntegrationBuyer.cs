using System.Text.Json.Serialization;

namespace CalvoRia.Modules.EInvoicing.Platform;

/// <summary>
/// One buyer account as pushed to the platform's buyer integration endpoint.
/// </summary>
public sealed record IntegrationBuyer(
    [property: JsonPropertyName("account_no")] string AccountNo,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("fund")] string? Fund,
    [property: JsonPropertyName("tin")] string? Tin,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("balance_forward")] bool BalanceForward,
    [property: JsonPropertyName("is_active")] bool IsActive);
