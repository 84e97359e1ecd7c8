namespace Telvonex.FDMS.Contracts.Results;

/// <summary>
/// A fiscal day has just been closed on the server.
/// </summary>
/// <param name="FiscalDayNo">The closed fiscal day's number.</param>
/// <param name="ClosedAt">The moment the close was recorded.</param>
/// <param name="OperationId">
/// The server-assigned async-operation id to poll for the close's
/// outcome.
/// </param>
/// <param name="ClosePending">Whether the close is still awaiting its outcome.</param>
public sealed record FiscalDayClosed(
    int FiscalDayNo,
    DateTime ClosedAt,
    string OperationId,
    bool ClosePending = false);
