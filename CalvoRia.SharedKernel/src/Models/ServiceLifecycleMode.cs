namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Service mode - determines deployment configuration and capabilities.
/// </summary>
public enum ServiceLifecycleMode
{
    /// <summary>
    /// Unknown mode (not configured).
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Windows Service mode.
    /// </summary>
    WindowsService = 1,

    /// <summary>
    /// Background process mode.
    /// </summary>
    Process = 2,

    /// <summary>
    /// In-process mode (for testing/development).
    /// </summary>
    SameProcess = 3,

    /// <summary>
    /// Heartbeat monitoring mode.
    /// </summary>
    Heartbeat = 4,

    /// <summary>
    /// Detect the mode at start (same process, process, Windows service or heartbeat).
    /// </summary>
    Auto = 5
}
