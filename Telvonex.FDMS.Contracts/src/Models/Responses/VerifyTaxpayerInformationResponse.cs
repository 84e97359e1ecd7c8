/*
 * Models the taxpayer-verification JSON reply: operation ID, taxpayer name and TIN, and the device
 * branch's name and Address are required, while VAT number and branch Contacts are optional.
 */
using System.Text.Json.Serialization;
using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Contracts.Models.Responses;

internal record VerifyTaxpayerInformationResponse
{
    [JsonPropertyName("operationID")]
    public required string OperationId { get; set; }

    [JsonPropertyName("taxPayerName")]
    public required string TaxPayerName { get; set; }

    [JsonPropertyName("taxPayerTIN")]
    public required string TaxPayerTIN { get; set; }

    [JsonPropertyName("deviceBranchName")]
    public required string DeviceBranchName { get; set; }

    [JsonPropertyName("deviceBranchAddress")]
    public required Address DeviceBranchAddress { get; set; }

    /// <summary>
    /// This and DeviceBranchContacts are left out of serialized output when null and stay null when
    /// missing from the JSON.
    /// </summary>
    [JsonPropertyName("vatNumber")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VatNumber { get; set; }

    [JsonPropertyName("deviceBranchContacts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Contacts? DeviceBranchContacts { get; set; }
}
