namespace Telvonex.FDMS.Contracts.Results;

/// <summary>
/// A fiscal day has just been opened on the server.
/// </summary>
/// <param name="FiscalDayNo">The newly-opened fiscal day's number.</param>
/// <param name="OpenedAt">The moment the open was recorded.</param>
public sealed record FiscalDayOpened(
    int FiscalDayNo,
    DateTime OpenedAt);
