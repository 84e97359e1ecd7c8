namespace CalvoRia.SharedKernel.Configuration;

/// <summary>
/// Configuration keys for TenantConfig validation and IActiveErp resolution.
/// </summary>
public static class TenantConfigConfigurationKeys
{
    /// <summary>
    /// Key for the data completeness gate.
    /// PreflightService checks this regardless of whether the TenantConfig row exists
    /// — incomplete or missing config blocks business jobs and opens the circuit.
    /// </summary>
    public const string DataKey = "TenantConfig:__data";
}
