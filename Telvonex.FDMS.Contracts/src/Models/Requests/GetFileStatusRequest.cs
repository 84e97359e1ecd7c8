/*
 * Carries a required device ID and operation ID, both set when the object is created.
 */
namespace Telvonex.FDMS.Contracts.Models.Requests;

internal class GetFileStatusRequest
{
    public required int DeviceId { get; set; }

    public required string OperationId { get; set; }
}
