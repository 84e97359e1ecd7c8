/*
 * Ping reply; without JsonPropertyName attributes, JSON names follow serializer options.
 */
namespace Telvonex.FDMS.Contracts.Models.Responses;

internal class PingResponse
{
    public DateTime ServerTimestamp { get; set; }
    public bool IsOperational { get; set; }
    public string? Message { get; set; }
}
