/*
 * Describes a device configuration reply as a record whose JSON names are fixed by
 * JsonPropertyName, so renaming a C# property leaves the wire format unchanged. Every member
 * except the two optional ones at the end is required: object initializers must set them, and
 * System.Text.Json deserialization rejects input that omits any of them.
 */
using System.Text.Json.Serialization;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Enums;

namespace Telvonex.FDMS.Contracts.Models.Responses;

internal record GetConfigResponse
{
    [JsonPropertyName("operationID")]
    public required string OperationId { get; set; }

    [JsonPropertyName("taxPayerName")]
    public required string TaxPayerName { get; set; }

    [JsonPropertyName("taxPayerTIN")]
    public required string TaxPayerTIN { get; set; }

    [JsonPropertyName("deviceSerialNo")]
    public required string DeviceSerialNo { get; set; }

    [JsonPropertyName("deviceBranchName")]
    public required string DeviceBranchName { get; set; }

    [JsonPropertyName("deviceBranchAddress")]
    public required Address DeviceBranchAddress { get; set; }

    [JsonPropertyName("deviceOperatingMode")]
    public required DeviceOperatingMode DeviceOperatingMode { get; set; }

    [JsonPropertyName("taxPayerDayMaxHrs")]
    public required int TaxPayerDayMaxHrs { get; set; }

    [JsonPropertyName("taxpayerDayEndNotificationHrs")]
    public required int TaxpayerDayEndNotificationHrs { get; set; }

    [JsonPropertyName("applicableTaxes")]
    public required List<Tax> ApplicableTaxes { get; set; } = [];

    [JsonPropertyName("certificateValidTill")]
    public required DateTime CertificateValidTill { get; set; }

    [JsonPropertyName("qrUrl")]
    public required string QrUrl { get; set; }

    [JsonPropertyName("vatNumber")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? VatNumber { get; set; }

    [JsonPropertyName("deviceBranchContacts")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Contacts? DeviceBranchContacts { get; set; }
}
