using System.Net.Http;
using Telvonex.FDMS.Contracts.Models;

namespace Telvonex.FDMS.Contracts.Abstractions;

/// <summary>
/// <see cref="IZimraFiscalGatewayClient"/> clients are lightweight facades over pooled
/// <see cref="HttpClient"/> instances. Construction is cheap, but callers still need an
/// explicit seam so they can be tested and because the client also carries
/// environment-specific server-certificate pinning rules.
/// </summary>
internal interface IZimraFiscalGatewayClientFactory
{
    /// <summary>
    /// Creates a new FDMS gateway client for the given device configuration.
    /// </summary>
    /// <param name="configuration">Device configuration.</param>
    /// <returns>New FDMS gateway client instance.</returns>
    IZimraFiscalGatewayClient CreateClient(DeviceConfiguration configuration);
}
