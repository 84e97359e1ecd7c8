namespace CalvoRia.WebApp.Services.Monitoring.Models;

/// <summary>Ordered so a higher value is more severe (alerts sort by it, most severe first).</summary>
public enum AlertSeverity
{
    Info,
    Warning,
    Critical
}

public enum AlertCategory
{
    System,
    Workflow,
    Job,
    Configuration
}
