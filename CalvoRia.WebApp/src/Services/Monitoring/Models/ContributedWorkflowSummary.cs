/*
 * Pairs a workflow type and display name with its status summary.
 */
using CalvoRia.SharedKernel.Contracts.Monitoring;

namespace CalvoRia.WebApp.Services.Monitoring.Models;

public sealed record ContributedWorkflowSummary(
    string WorkflowType,
    string DisplayName,
    WorkflowStatusSummary Summary);
