namespace CalvoRia.Modules.Payslips.Features.Payslips;

/// <summary>
/// The outcome of one retention run: the retention window in days and how many
/// payslips had their data purged or encrypted.
/// </summary>
public sealed record PayslipDataRetentionRun(int RetentionDays, int Purged, int Encrypted);
