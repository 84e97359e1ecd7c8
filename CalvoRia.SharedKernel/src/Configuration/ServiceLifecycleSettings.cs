namespace CalvoRia.SharedKernel.Configuration;

using CalvoRia.SharedKernel.Models;

/// <summary>
/// Configuration settings for service lifecycle management.
/// </summary>
public class ServiceLifecycleSettings
{
    /// <summary>
    /// Gets or sets the service mode.
    /// </summary>
    public ServiceLifecycleMode Mode { get; set; }

    /// <summary>
    /// Gets or sets the service name.
    /// </summary>
    public string ServiceName { get; set; } = "CalvoRia";

    /// <summary>
    /// Gets or sets the executable path.
    /// </summary>
    public string? ExecutablePath { get; set; }

    /// <summary>
    /// Gets or sets the working directory.
    /// </summary>
    public string? WorkingDirectory { get; set; }

    /// <summary>
    /// Gets or sets the start timeout in seconds.
    /// </summary>
    public int StartTimeoutSeconds { get; set; } = 30;

    /// <summary>
    /// Gets or sets the stop timeout in seconds.
    /// </summary>
    public int StopTimeoutSeconds { get; set; } = 60;

    /// <summary>
    /// Gets the start timeout as a TimeSpan.
    /// </summary>
    public TimeSpan StartTimeout => TimeSpan.FromSeconds(StartTimeoutSeconds);

    /// <summary>
    /// Gets the stop timeout as a TimeSpan.
    /// </summary>
    public TimeSpan StopTimeout => TimeSpan.FromSeconds(StopTimeoutSeconds);

    /// <summary>
    /// Gets or sets the impersonation settings for Windows Service mode.
    /// </summary>
    public ImpersonationSettings? Impersonation { get; set; }
}

/// <summary>
/// Settings for Windows Service impersonation.
/// </summary>
public class ImpersonationSettings
{
    /// <summary>
    /// Gets or sets a value indicating whether impersonation is enabled.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Gets or sets the Windows username for impersonation (DOMAIN\user or user@domain).
    /// </summary>
    public string? Username { get; set; }

    /// <summary>
    /// Gets or sets the key for retrieving the password from protected storage.
    /// </summary>
    public string? PasswordKey { get; set; }
}
