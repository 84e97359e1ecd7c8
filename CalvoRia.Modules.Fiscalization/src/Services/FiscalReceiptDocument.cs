namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// A fiscal receipt rendered as a PDF document.
/// </summary>
public sealed record FiscalReceiptDocument(string FileName, byte[] Content)
{
    /// <summary>
    /// MIME type for Content; the bytes are expected to be a PDF.
    /// </summary>
    public const string ContentType = "application/pdf";
}
