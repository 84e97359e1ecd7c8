namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Result of a Soltevik account sync attempt.
/// </summary>
/// <param name="Inserted">Number of accounts that were newly inserted in Soltevik.</param>
/// <param name="Updated">Number of accounts that were updated in Soltevik.</param>
/// <param name="Failed">Number of accounts that failed to sync.</param>
/// <param name="Errors">Details of accounts that failed to sync.</param>
public sealed record SoltevikAccountSyncResult(
    int Inserted,
    int Updated,
    int Failed,
    IReadOnlyList<SoltevikAccountSyncError> Errors);

/// <summary>
/// Error detail for a failed account sync.
/// </summary>
/// <param name="AccountNumber">The account number that failed to sync.</param>
/// <param name="Message">Description of the failure.</param>
public sealed record SoltevikAccountSyncError(string AccountNumber, string Message);
