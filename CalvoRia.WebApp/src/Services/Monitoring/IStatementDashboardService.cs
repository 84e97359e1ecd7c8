namespace CalvoRia.WebApp.Services.Monitoring;

public interface IStatementDashboardService
{
    Task<StatementPeriodStats> GetCurrentPeriodStatsAsync(CancellationToken ct = default);

    Task<List<StatementFailureInfo>> GetRecentFailuresAsync(int count = 5, CancellationToken ct = default);
}

public sealed record StatementPeriodStats(int Year, int Month, int Total, int NotStarted, int Failed, int Generated);

public sealed record StatementFailureInfo(Guid WorkflowId, string AccountNumber, string? ErrorMessage, DateTimeOffset LastAttemptedAt);
