/*
 * Request body for closing a fiscal day, built from the Dtos namespace types. It carries the
 * device and day numbers, the day's counters, a device signature and a receipt counter, all
 * required; the opening and closing timestamps are optional.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Telvonex.FDMS.Contracts.Models.Dtos;

namespace Telvonex.FDMS.Contracts.Models.Requests
{
    internal record CloseDayRequest
    {
        /// <summary>
        /// Written to JSON as "deviceID", with a capital D, as the other requests in this folder
        /// are.
        /// </summary>
        [JsonPropertyName("deviceID")]
        public required int DeviceId { get; set; }

        [JsonPropertyName("fiscalDayNo")]
        public required int FiscalDayNo { get; set; }

        [JsonPropertyName("fiscalDayCounters")]
        public required List<FiscalDayCounter> FiscalDayCounters { get; set; } = new();

        [JsonPropertyName("fiscalDayDeviceSignature")]
        public required SignatureData FiscalDayDeviceSignature { get; set; }

        [JsonPropertyName("receiptCounter")]
        public required int ReceiptCounter { get; set; }

        /// <summary>
        /// Both timestamps are left out of the JSON when null, instead of being written as null.
        /// </summary>
        [JsonPropertyName("fiscalDayOpened")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? FiscalDayOpened { get; set; }

        [JsonPropertyName("fiscalDayClosed")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DateTime? FiscalDayClosed { get; set; }
    }
}
