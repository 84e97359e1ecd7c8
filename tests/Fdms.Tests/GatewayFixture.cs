/*
 * Starts the gateway web app in-process and builds SDK containers that talk to it over HTTP.
 * GatewayFixture.InitializeAsync must run before State, BaseUrl or Provision are used. Provision
 * puts a device into the shared GatewayState so the gateway knows it before registration. SdkHost
 * builds its own service provider with a fresh storage folder and resolves IFdmsSdk from a scope
 * it keeps open. Its RegisterAsync stores each device's certificate in Certificates, where the
 * SDK's certificate provider reads it by device id.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using FdmsGateway;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telvonex.FDMS.Contracts;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Configuration;
using Telvonex.FDMS.DependencyInjection;

namespace Fdms.Tests;

/// <summary>Runs the stand-in ZIMRA gateway (stubs/FdmsGateway) in-process on a free 127.0.0.1 port.</summary>
public sealed class GatewayFixture : IAsyncLifetime
{
    private WebApplication _app = null!;
    public GatewayState State { get; private set; } = null!;
    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port. The bound address is only known after
        // StartAsync, which is why BaseUrl is read from _app.Urls afterwards.
        _app = GatewayApp.Build(["--urls", "http://127.0.0.1:0", "--FdmsGateway:QrUrl", "https://receipts.test/qr"]);
        await _app.StartAsync();
        State = _app.Services.GetRequiredService<GatewayState>();
        // The trailing slash lets the value serve as a base address that relative request paths
        // are appended to.
        BaseUrl = _app.Urls.First() + "/";
    }

    public Task DisposeAsync() => _app.DisposeAsync().AsTask();

    public Device Provision(int deviceId)
    {
        var device = new Device
        {
            DeviceId = deviceId, SerialNo = $"SN-{deviceId}", ActivationKey = $"KEY{deviceId}",
            TaxPayerName = "Test Taxpayer", TaxPayerTin = "2000000001", VatNumber = "220000001", BranchName = "Main"
        };
        // The write is made under State.Gate, the lock object the gateway state exposes, so it
        // does not interleave with other holders of that lock.
        lock (State.Gate) State.Devices[deviceId] = device;
        return device;
    }
}

/// <summary>One SDK container (own SQLite folder) wired with AddFdmsSdk against the stand-in gateway.</summary>
public sealed class SdkHost : IAsyncDisposable
{
    /// <summary>
    /// RegisterAsync fills this and the provider lambda reads it. The ConcurrentDictionary indexer
    /// throws KeyNotFoundException for a device id that was never registered.
    /// </summary>
    public readonly ConcurrentDictionary<int, X509Certificate2> Certificates = new();
    public ServiceProvider Services { get; }
    /// <summary>
    /// The scope is kept for the host's whole lifetime so that scoped SDK services resolved through
    /// Sdk stay alive. DisposeAsync disposes it before the provider that created it.
    /// </summary>
    private readonly AsyncServiceScope _scope;
    public IFdmsSdk Sdk { get; }

    public SdkHost(string gatewayUrl, Action<OfflineQueueOptions>? queue = null, IOutboxEventHandler? handler = null, Action<IServiceCollection>? overrides = null)
    {
        var services = new ServiceCollection().AddLogging();
        // The gateway is reached through the base-URL setting, with ForTest() as the environment mode.
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["FdmsSdk:Options:TestBaseUrl"] = gatewayUrl }).Build());
        if (handler is not null) services.AddSingleton(handler);
        // A new GUID folder per host gives each SdkHost its own SQLite file, so hosts in one test
        // run share no stored state.
        var dir = Path.Combine(Path.GetTempPath(), "fdms-tests", Guid.NewGuid().ToString("N"));
        // The caller's queue callback runs after RunHostedProcessor is set to false, so a test can
        // change that setting back.
        services.AddFdmsSdk(sdk => sdk
            .WithStorage(dir, "fdms.db")
            .ForTest()
            .WithDevice("CalvoRiaTest", "1.0")
            .WithRetryAttempts(0)
            .WithCertificateProvider(id => Certificates[id])
            .WithOfflineQueue(o => { o.RunHostedProcessor = false; queue?.Invoke(o); }));
        // Overrides are applied after AddFdmsSdk, so a test's registrations come last and replace
        // SDK services that are resolved singly.
        overrides?.Invoke(services);
        Services = services.BuildServiceProvider();
        _scope = Services.CreateAsyncScope();
        Sdk = _scope.ServiceProvider.GetRequiredService<IFdmsSdk>();
    }

    /// <summary>Registers the device from its CSR, keeps the returned certificate and caches the config.</summary>
    public async Task RegisterAsync(Device device, bool openDay = true)
    {
        var registration = await Sdk.Device.RegisterAsync(device.DeviceId, device.ActivationKey, device.SerialNo);
        Assert.True(registration.IsSuccess, string.Join(", ", registration.Errors.Select(e => e.Message)));
        // The certificate and private-key PEMs are combined into one X509Certificate2. It is
        // stored before the config and fiscal-day calls that follow.
        Certificates[device.DeviceId] = X509Certificate2.CreateFromPem(registration.Value.CertificatePem, registration.Value.PrivateKeyPem);
        Assert.True((await Sdk.Device.GetConfigAsync(device.DeviceId)).IsSuccess);
        if (openDay) Assert.True((await Sdk.FiscalDay.OpenAsync(device.DeviceId)).IsSuccess);
    }

    public async ValueTask DisposeAsync()
    {
        await _scope.DisposeAsync();
        await Services.DisposeAsync();
    }
}
