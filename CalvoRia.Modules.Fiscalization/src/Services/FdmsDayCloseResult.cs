namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// The outcome of closing a fiscal day at FDMS: the day's number and when it was closed.
/// </summary>
public record FdmsDayCloseResult(int FiscalDayNo, DateTimeOffset ClosedAt);
