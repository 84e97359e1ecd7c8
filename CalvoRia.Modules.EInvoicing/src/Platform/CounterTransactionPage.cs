namespace CalvoRia.Modules.EInvoicing.Platform;

using System.Text.Json.Serialization;

/// <summary>One page of counter transactions. `next_cursor` chains to the next call.</summary>
public sealed record CounterTransactionPage(
    [property: JsonPropertyName("items")]
    IReadOnlyList<CounterTransactionDocument> Items,
    [property: JsonPropertyName("next_cursor")]
    string? NextCursor,
    [property: JsonPropertyName("has_more")]
    bool HasMore);

/// <summary>The shape of a transaction document the platform returns.</summary>
public sealed record CounterTransactionDocument(
    [property: JsonPropertyName("id")]
    string Id,
    [property: JsonPropertyName("document_no")]
    string DocumentNo,
    [property: JsonPropertyName("type")]
    string Type,
    [property: JsonPropertyName("fiscalised_at")]
    DateTimeOffset FiscalisedAt,
    [property: JsonPropertyName("location")]
    string Location,
    [property: JsonPropertyName("account_no")]
    string? AccountNo,
    [property: JsonPropertyName("currency")]
    string Currency,
    [property: JsonPropertyName("total")]
    decimal Total,
    [property: JsonPropertyName("fiscal")]
    CounterFiscalReference Fiscal,
    [property: JsonPropertyName("payments")]
    IReadOnlyList<CounterPayment> Payments,
    [property: JsonPropertyName("lines")]
    IReadOnlyList<CounterLine> Lines,
    [property: JsonPropertyName("original_document_no")]
    string? OriginalDocumentNo,
    [property: JsonPropertyName("reason")]
    string? Reason);

/// <summary>The receipt's place in the register's fiscal day.</summary>
public sealed record CounterFiscalReference(
    [property: JsonPropertyName("device_id")]
    string DeviceId,
    [property: JsonPropertyName("fiscal_day_no")]
    int? FiscalDayNo,
    [property: JsonPropertyName("receipt_global_no")]
    long? ReceiptGlobalNo,
    [property: JsonPropertyName("verification_code")]
    string VerificationCode);

/// <summary>A portion of the receipt's value.</summary>
public sealed record CounterPayment(
    [property: JsonPropertyName("provider")]
    string Provider,
    [property: JsonPropertyName("money_type")]
    string MoneyType,
    [property: JsonPropertyName("amount")]
    decimal Amount);
