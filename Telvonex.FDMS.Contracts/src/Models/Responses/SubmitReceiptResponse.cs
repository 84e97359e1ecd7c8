/*
 * Models the JSON reply to a submitted receipt: operation and receipt IDs, the server date, a
 * SignatureDataEx server signature, and optional ServerError entries, each pairing an error code
 * with a color.
 */
using System.Text.Json.Serialization;
using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Contracts.Models.Responses;

internal record SubmitReceiptResponse
{
    [JsonPropertyName("operationID")]
    public required string OperationId { get; set; }

    [JsonPropertyName("receiptID")]
    public required long ReceiptId { get; set; }

    [JsonPropertyName("serverDate")]
    public required DateTime ServerDate { get; set; }

    [JsonPropertyName("receiptServerSignature")]
    public required SignatureDataEx ReceiptServerSignature { get; set; }

    /// <summary>
    /// Left out of serialized output when null; a reply without validationErrors deserializes to
    /// null.
    /// </summary>
    [JsonPropertyName("validationErrors")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<ServerError>? ValidationErrors { get; set; }
}

internal record ServerError
{
    [JsonPropertyName("validationErrorCode")]
    public required string ValidationErrorCode { get; set; }

    [JsonPropertyName("validationErrorColor")]
    public required string ValidationErrorColor { get; set; }
}
