namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Represents the FDMS operating modes.
/// </summary>
public enum FdmsOperatingMode
{
    /// <summary>
    /// Real-time submission to ZIMRA API.
    /// </summary>
    Online = 0,
    
    /// <summary>
    /// Queue transactions for later submission.
    /// </summary>
    Offline = 1,
    
    /// <summary>
    /// Test mode without actual submission.
    /// </summary>
    Training = 2
}
