using CalvoRia.WebApp.Services.Monitoring;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Telvonex.GalviTia.Core.Abstractions;

namespace CalvoRia.WebApp.HealthChecks;

/// <summary>Turns GalviTia's confirmed dependency transitions into the app's active alerts.</summary>
public sealed class AlertServiceObserver(IGalviTiaAlertStore alerts, ILogger<AlertServiceObserver> logger) : IDependencyStatusObserver
{
    public Task OnTransitionAsync(string name, HealthStatus fromStatus, HealthStatus toStatus, DependencyStatus dependency, CancellationToken cancellationToken)
    {
        // The transition is recorded before logging, so the logged count includes the alert this
        // transition raised or cleared.
        alerts.RecordTransition(name, fromStatus, toStatus, dependency);
        logger.LogInformation("Dependency {Name} is {Status}; {Count} active alert(s)", name, toStatus, alerts.GetActiveAlerts().Count);
        return Task.CompletedTask;
    }
}
