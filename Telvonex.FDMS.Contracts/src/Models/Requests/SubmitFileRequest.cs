/*
 * Holds file submission data; the sequence number defaults to 1 unless it is set, while the other
 * three properties are required.
 */
namespace Telvonex.FDMS.Contracts.Models.Requests;

internal class SubmitFileRequest
{
    public required int DeviceId { get; set; }

    public int FileSequenceNo { get; set; } = 1;

    public required string FileContentBase64 { get; set; }

    public required int FiscalDayNo { get; set; }
}
