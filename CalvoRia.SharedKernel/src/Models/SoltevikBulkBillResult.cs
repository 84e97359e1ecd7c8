namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Aggregated result of a bulk bill sync operation.
/// </summary>
/// <param name="Total">Total bills submitted.</param>
/// <param name="Succeeded">Number of bills successfully synced.</param>
/// <param name="Failed">Number of bills that failed to sync.</param>
/// <param name="Results">Per-bill result details.</param>
public sealed record SoltevikBulkBillResult(
    int Total,
    int Succeeded,
    int Failed,
    IReadOnlyList<SoltevikBulkBillItem> Results);

/// <summary>
/// Result for a single bill within a bulk sync operation.
/// </summary>
/// <param name="BillNo">The bill number.</param>
/// <param name="Successful">Whether the sync succeeded for this bill.</param>
/// <param name="Message">Human-readable result description.</param>
/// <param name="Status">Resulting bill status.</param>
/// <param name="IsNewRecord">True if a new record was created; false if updated.</param>
/// <param name="ErrorCode">Machine-readable error code when the sync fails.</param>
public sealed record SoltevikBulkBillItem(
    string BillNo,
    bool Successful,
    string Message,
    string? Status = null,
    bool IsNewRecord = false,
    string? ErrorCode = null);
