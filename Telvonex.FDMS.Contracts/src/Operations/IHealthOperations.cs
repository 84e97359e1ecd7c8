using Telvonex.FDMS.Contracts.Results;

namespace Telvonex.FDMS.Contracts.Operations;

/// <summary>
/// Lightweight, side-effect-free availability probes. Both must respond within
/// 5 seconds — ZIMRA compliance, not a convenience endpoint.
/// </summary>
public interface IHealthOperations
{
    /// <summary>Device-level API availability and clock sync — gateway for other operations.</summary>
    Task<Result<PingResult>> PingAsync(int deviceId, CancellationToken cancellationToken = default);

    /// <summary>Device-independent server availability for UI connectivity badges.</summary>
    Task<Result<ServerAvailability>> CheckServerAsync(CancellationToken cancellationToken = default);
}
