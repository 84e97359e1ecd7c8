/*
 * Request body with a device ID and a required day-opened timestamp.
 */
using System;
using System.Text.Json.Serialization;

namespace Telvonex.FDMS.Contracts.Models.Requests;


internal record OpenDayRequest
{
    [JsonPropertyName("deviceID")]
    public required int DeviceId { get; set; }

    [JsonPropertyName("fiscalDayOpened")]
    public required DateTime FiscalDayOpened { get; set; }

    /// <summary>
    /// Optional; when null, the day number is left out of the written JSON entirely.
    /// </summary>
    [JsonPropertyName("fiscalDayNo")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? FiscalDayNo { get; set; }
}
