using CalvoRia.WebApp.Services.Scheduling;

namespace CalvoRia.WebApp.Services.Integrations;

/// <summary>One of an integration's flows, joined with its live <see cref="JobScheduleRow"/>.</summary>
public sealed record IntegrationFlowRow(
    global::CalvoRia.WebApp.Services.Integrations.IntegrationFlow Flow,
    JobScheduleRow Row);
