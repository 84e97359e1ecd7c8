/*
 * Immutable records mirror the central e-invoicing platform's JSON payloads, and each positional
 * parameter carries a JsonPropertyName attribute so System.Text.Json maps the snake_case wire
 * names to the PascalCase properties. Account standings nest their bills as a list of bill
 * records.
 */
using System.Text.Json.Serialization;

namespace CalvoRia.Modules.EInvoicing.Platform;

// ─── Wire contracts ──────────────────────────────────────────────────────────
// Record shapes and JSON casing match the central e-invoicing platform's DTOs.

public sealed record IntegrationProduct(
    [property: JsonPropertyName("external_code")] string ExternalCode,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("fund")] string? Fund,
    [property: JsonPropertyName("tax_class")] string? TaxClass,
    [property: JsonPropertyName("tax_percent")] decimal TaxPercent,
    [property: JsonPropertyName("is_active")] bool IsActive);

/// <summary>
/// Currencies, Funds and Locations arrive as JSON arrays and are exposed only as read-only lists.
/// </summary>
public sealed record IntegrationPaymentProvider(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("money_type")] string MoneyType,
    [property: JsonPropertyName("currencies")] IReadOnlyList<string> Currencies,
    [property: JsonPropertyName("funds")] IReadOnlyList<string> Funds,
    [property: JsonPropertyName("locations")] IReadOnlyList<string> Locations,
    [property: JsonPropertyName("is_active")] bool IsActive);

/// <summary>
/// AsAt is a DateTimeOffset, so the offset sent by the platform is kept. Bills holds one
/// IntegrationStandingBill per element of the bills array.
/// </summary>
public sealed record IntegrationAccountStanding(
    [property: JsonPropertyName("account_no")] string AccountNo,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("balance")] decimal Balance,
    [property: JsonPropertyName("unapplied_credit")] decimal UnappliedCredit,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("as_at")] DateTimeOffset AsAt,
    [property: JsonPropertyName("bills")] IReadOnlyList<IntegrationStandingBill> Bills);

/// <summary>
/// Amount, Paid and Owed are read independently. For amount 100 and paid 40, Owed holds whatever
/// the platform sent, because nothing here derives or checks it.
/// </summary>
public sealed record IntegrationStandingBill(
    [property: JsonPropertyName("bill_id")] string BillId,
    [property: JsonPropertyName("date")] DateTimeOffset Date,
    [property: JsonPropertyName("reference")] string Reference,
    [property: JsonPropertyName("service_code")] string ServiceCode,
    [property: JsonPropertyName("service")] string Service,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("paid")] decimal Paid,
    [property: JsonPropertyName("owed")] decimal Owed);
