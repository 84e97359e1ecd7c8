using FdmsGateway;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace Fiscalization.Tests;

/// <summary>The stand-in ZIMRA gateway (stubs/FdmsGateway), started once in-process on a free 127.0.0.1 port.</summary>
public static class Gateway
{
    private static readonly Lazy<Task<WebApplication>> App = new(async () =>
    {
        var app = GatewayApp.Build(["--urls", "http://127.0.0.1:0", "--FdmsGateway:QrUrl", "https://invoicetest.zimra.co.zw"]);
        await app.StartAsync();
        return app;
    });

    public static async Task<string> UrlAsync() => (await App.Value).Urls.First() + "/";

    public static async Task<GatewayState> StateAsync() => (await App.Value).Services.GetRequiredService<GatewayState>();

    /// <summary>Provisions a device at the gateway (as ZIMRA does before activation) and returns its activation key.</summary>
    public static async Task<string> ProvisionAsync(int deviceId)
    {
        var state = await StateAsync();
        var device = new Device
        {
            DeviceId = deviceId, SerialNo = $"SN-{deviceId}", ActivationKey = $"KEY{deviceId}",
            TaxPayerName = "Fiscal Test (Pvt) Ltd", TaxPayerTin = "2000000002", VatNumber = "220000002", BranchName = "Main",
        };
        lock (state.Gate) state.Devices[deviceId] = device;
        return device.ActivationKey;
    }
}
