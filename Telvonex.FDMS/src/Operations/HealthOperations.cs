/*
 * Reports how reachable the fiscal gateway is in two ways. One is a per-device ping through a
 * client resolved by device id. The other is an availability probe through a client from the
 * parameterless factory, which times a server-certificate fetch. Both start a Stopwatch before
 * getting the client and stop it after the awaited call, so the time they report includes
 * resolving the client. PingAsync turns any exception into an error result. CheckServerAsync never
 * returns a failure: an exception yields a successful result that describes an unavailable server.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Models.Requests;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Results;

namespace Telvonex.FDMS.Operations;

/// <summary>
/// Internal implementation of <see cref="IHealthOperations"/>.
/// </summary>
internal sealed class HealthOperations : IHealthOperations
{
    private readonly Func<int, IZimraFiscalGatewayClient> _clientResolver;
    private readonly Func<IZimraFiscalGatewayClient> _publicClientFactory;
    private readonly ILogger<HealthOperations> _logger;

    public HealthOperations(
        Func<int, IZimraFiscalGatewayClient> clientResolver,
        Func<IZimraFiscalGatewayClient> publicClientFactory,
        ILogger<HealthOperations> logger)
    {
        _clientResolver = clientResolver;
        _publicClientFactory = publicClientFactory;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<Result<PingResult>> PingAsync(
        int deviceId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Pinging ZIMRA server for device {DeviceId}", deviceId);

            var stopwatch = Stopwatch.StartNew();
            // The client is resolved inside the try, so an exception from the resolver is also
            // reported as a ping failure.
            var client = _clientResolver(deviceId);
            var response = await client.PingAsync(new PingRequest
            {
                DeviceId = deviceId,
                PingTimestamp = DateTime.UtcNow
            }, cancellationToken);
            stopwatch.Stop();

            var result = new PingResult(
                Success: true,
                ServerTimestamp: response.ServerTimestamp,
                LatencyMs: stopwatch.ElapsedMilliseconds);

            return Result<PingResult>.Success(result);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Ping failed for device {DeviceId}", deviceId);
            // Cancellation is caught here too, so a cancelled ping comes back as PING_FAILED
            // rather than throwing. The error is returned through the implicit conversion to
            // Result<PingResult>.
            return Error.Api("PING_FAILED", $"Ping failed for device {deviceId}: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<Result<ServerAvailability>> CheckServerAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Checking ZIMRA server availability");

            var stopwatch = Stopwatch.StartNew();
            var client = _publicClientFactory();

            // The certificate itself is discarded; only whether the call succeeds and how long it
            // takes are used.
            await client.GetServerCertificateAsync(cancellationToken: cancellationToken);

            stopwatch.Stop();
            var responseTimeMs = stopwatch.ElapsedMilliseconds;

            // Worked examples: 1500 ms is Healthy, 3200 ms is Degraded, and 5000 ms or more is
            // Unhealthy.
            var status = responseTimeMs switch
            {
                < 2000 => HealthStatus.Healthy,
                < 5000 => HealthStatus.Degraded,
                _ => HealthStatus.Unhealthy
            };

            _logger.LogDebug(
                "Server availability check completed: {HealthStatus}, {ResponseTimeMs}ms",
                status,
                responseTimeMs);

            // ServerTime is the local UTC clock, not a time read from the server. IsSlow is true
            // exactly when the status is not Healthy.
            return Result<ServerAvailability>.Success(new ServerAvailability(
                IsAvailable: true,
                ResponseTimeMs: responseTimeMs,
                ServerTime: DateTime.UtcNow,
                HealthStatus: status,
                IsSlow: responseTimeMs >= 2000));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Server availability check failed");

            // Failure is still a Success result, so callers must check IsAvailable. A
            // ResponseTimeMs of -1 and a null ServerTime mark the unreachable case.
            return Result<ServerAvailability>.Success(new ServerAvailability(
                IsAvailable: false,
                ResponseTimeMs: -1,
                ServerTime: null,
                HealthStatus: HealthStatus.Unhealthy,
                IsSlow: false));
        }
    }
}
