namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Represents the FDMS environment (Test or Production).
/// </summary>
public enum FdmsEnvironment
{
    /// <summary>
    /// Test environment (https://fdmsapitest.zimra.co.zw).
    /// </summary>
    Test = 0,
    
    /// <summary>
    /// Production environment (https://fdmsapi.zimra.co.zw).
    /// </summary>
    Production = 1
}
