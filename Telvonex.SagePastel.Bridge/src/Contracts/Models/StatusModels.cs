namespace Telvonex.SagePastel.Bridge.Contracts.Models;

/// <summary>The bridge's health answer; needs no secret.</summary>
public sealed record HealthResponse
{
    /// <summary>"ok" when the bridge can read Sage, otherwise what is wrong.</summary>
    public string Status { get; init; } = string.Empty;
    public bool SqlReachable { get; init; }
    public bool SdkLicenceValid { get; init; }
    public DateTime? LastSuccessfulSdkCallUtc { get; init; }
    public string[] Currencies { get; init; } = [];
    /// <summary>The CurrencyMode the running bridge started with.</summary>
    public string CurrencyMode { get; init; } = string.Empty;
}

public sealed record VersionResponse
{
    public string BridgeVersion { get; init; } = string.Empty;
    public string EvolutionVersion { get; init; } = string.Empty;
    public string Adapter { get; init; } = string.Empty;
}
