/*
 * Carries a device ID and a timestamp that defaults to the current UTC time when the object is
 * created.
 */
using System;

namespace Telvonex.FDMS.Contracts.Models.Requests;

internal class PingRequest
{
    public required int DeviceId { get; set; }

    public DateTime PingTimestamp { get; set; } = DateTime.UtcNow;
}
