/*
 * Immutable records that System.Text.Json maps to and from snake_case JSON field names: counter
 * lines, a posting report, a boolean acknowledgement and per-provider day totals.
 */
using System.Text.Json.Serialization;

namespace CalvoRia.Modules.EInvoicing.Platform;

/// <summary>
/// TaxPercent is nullable, so a line can carry a tax class with no percentage.
/// </summary>
public sealed record CounterLine(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("bill_id")] string BillId,
    [property: JsonPropertyName("service_code")] string ServiceCode,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("amount")] decimal Amount,
    [property: JsonPropertyName("tax_class")] string TaxClass,
    [property: JsonPropertyName("tax_percent")] decimal? TaxPercent);

/// <summary>
/// ErpReferences is a read-only list, so callers cannot add or remove references through this
/// record.
/// </summary>
public sealed record CounterPostingReport(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("erp_references")] IReadOnlyList<string> ErpReferences,
    [property: JsonPropertyName("message")] string Message);

public sealed record Acknowledgement([property: JsonPropertyName("ok")] bool Ok);

/// <summary>
/// Date stays a string; no date parsing or format check happens here.
/// </summary>
public sealed record CounterDayTotals(
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("totals")] IReadOnlyList<CounterProviderTotal> Totals);

/// <summary>
/// Each total pairs a provider with a currency, a net amount and a document count.
/// </summary>
public sealed record CounterProviderTotal(
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("net_amount")] decimal NetAmount,
    [property: JsonPropertyName("documents")] int Documents);
