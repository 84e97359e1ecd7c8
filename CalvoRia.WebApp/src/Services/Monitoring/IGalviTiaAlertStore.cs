using CalvoRia.WebApp.Services.Monitoring.Models;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Telvonex.GalviTia.Core.Abstractions;

namespace CalvoRia.WebApp.Services.Monitoring;

public interface IGalviTiaAlertStore
{
    void RecordTransition(string name, HealthStatus fromStatus, HealthStatus toStatus, DependencyStatus dependency);

    IReadOnlyCollection<Alert> GetActiveAlerts();
}
