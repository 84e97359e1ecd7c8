using CalvoRia.SharedKernel.Contracts.Monitoring;
using CalvoRia.WebApp.Services.Monitoring.Models;

namespace CalvoRia.WebApp.Services.Monitoring;

public interface IWorkflowMonitoringService
{
    Task<WorkflowStatusSummary> GetPaymentWorkflowStatusSummaryAsync(CancellationToken cancellationToken = default);

    Task<WorkflowStatusSummary> GetStatementWorkflowStatusSummaryAsync(CancellationToken cancellationToken = default);

    Task<WorkflowStatusSummary?> GetSummaryAsync(string workflowType, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ContributedWorkflowSummary>> GetAllSummariesAsync(CancellationToken cancellationToken = default);

    Task<FiscalDayStatusSummary> GetFiscalDayStatusSummaryAsync(CancellationToken cancellationToken = default);

    Task<List<FailedWorkflowInfo>> GetWorkflowsWithHighRetryCountAsync(int threshold = 5, CancellationToken cancellationToken = default);

    Task<List<FailedWorkflowInfo>> GetRecentFailedWorkflowsAsync(int count = 10, CancellationToken cancellationToken = default);
}
