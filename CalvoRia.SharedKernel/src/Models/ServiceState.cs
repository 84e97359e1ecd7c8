namespace CalvoRia.SharedKernel.Models;

/// <summary>
/// Service lifecycle state.
/// </summary>
public enum ServiceState
{
    /// <summary>
    /// Service state is unknown.
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// Service is stopped.
    /// </summary>
    Stopped = 1,

    /// <summary>
    /// Service is starting.
    /// </summary>
    Starting = 2,

    /// <summary>
    /// Service is running.
    /// </summary>
    Running = 3,

    /// <summary>
    /// Service is stopping.
    /// </summary>
    Stopping = 4,

    /// <summary>
    /// Service is restarting.
    /// </summary>
    Restarting = 5,

    /// <summary>
    /// Service is paused.
    /// </summary>
    Paused = 6,

    /// <summary>
    /// Service is in an error state.
    /// </summary>
    Error = 7
}
