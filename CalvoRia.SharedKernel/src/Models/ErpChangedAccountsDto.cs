namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// One incremental delta window of changed references, as the ERP reports it.
/// </summary>
public sealed record ErpChangedAccountsDto
{
    /// <summary>The references whose standing changed in this window.</summary>
    public IReadOnlyList<string> Accounts { get; init; } = Array.Empty<string>();

    /// <summary>
    /// The cursor to resume from when pulling the next window.
    /// </summary>
    public string Cursor { get; init; } = string.Empty;

    /// <summary>
    /// Whether more changes remain after this window. When <c>true</c> the consumer should
    /// pull again until <c>false</c> before trusting that every changed reference has been seen.
    /// </summary>
    public bool HasMore { get; init; }
}
