/*
 * Starts the real app through SyncWebApp.Build in Development, on a free loopback port, with a new
 * temp data folder. When fiscalisation is on, it also writes a self-signed device certificate and
 * points the FDMS settings at it. Extra settings are appended last, a startup filter lets a test
 * header set the remote IP, and optional service registrations run before the app is built. The
 * assembly attribute runs test classes one at a time, which fixtures that set process-wide
 * environment variables around startup rely on.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using CalvoRia.WebApp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using CalvoRia.SharedKernel.Contracts.Operations;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WebApp.Tests;

/// <summary>
/// The app as SyncWebApp.Build joins it, started on a free loopback port in Development with its own data folder.
/// A request carrying X-Test-Remote-Ip is treated as coming from that address (to exercise the loopback gate).
/// </summary>
public sealed class WebAppHost : IAsyncLifetime
{
    public const string RemoteIpHeader = "X-Test-Remote-Ip";

    private readonly bool _fiscalisation;
    private readonly Action<IServiceCollection>? _services;
    private readonly string[] _settings;

    /// <summary>
    /// xUnit class fixtures use this public constructor: fiscalisation on, plus the CountTo manual
    /// operation the hub test runs.
    /// </summary>
    public WebAppHost() : this(fiscalisation: true, s => s.AddScoped<IManualOperation<CountTo>, CountToOperation>()) { }

    /// <summary>
    /// The settings strings are command-line arguments added after the defaults.
    /// </summary>
    internal WebAppHost(bool fiscalisation, Action<IServiceCollection>? services = null, params string[] settings)
    {
        _fiscalisation = fiscalisation;
        _services = services;
        _settings = settings;
    }

    /// <summary>
    /// Created when the host is constructed, so the folder exists before InitializeAsync writes
    /// into it.
    /// </summary>
    public string DataDirectory { get; } = Directory.CreateTempSubdirectory("calvoria-webapp-").FullName;
    public WebApplication App { get; private set; } = null!;
    public HttpClient Client { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        List<string> args = ["--environment=Development", "--urls=http://127.0.0.1:0", $"--DataDirectory={DataDirectory}"];
        if (_fiscalisation)
        {
            // A device certificate makes the fiscalisation module register its services (receipt PDFs included).
            var pfx = Path.Combine(DataDirectory, "device.pfx");
            // Self-signed 2048-bit RSA certificate, valid from one day before now to one year
            // after.
            using var rsa = RSA.Create(2048);
            using var cert = new CertificateRequest("CN=ZIMRA-SN-0001-12345", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            // The export password is the same one passed below as DeviceCertificatePassword.
            await File.WriteAllBytesAsync(pfx, cert.Export(X509ContentType.Pfx, "pfx-pass"));
            args.AddRange(["--Fdms:IsEnabled=true", $"--Fdms:DeviceCertificateFilePath={pfx}", "--Fdms:DeviceCertificatePassword=pfx-pass"]);
        }
        else
        {
            args.Add("--Fdms:IsEnabled=false");
        }
        // Added last, so for a repeated key these values override the defaults above.
        args.AddRange(_settings);

        App = SyncWebApp.Build([.. args], builder =>
        {
            // The filter's middleware is added before next(app), so it runs ahead of the app's own
            // pipeline and sets the remote IP before anything reads it.
            builder.Services.AddSingleton<IStartupFilter, RemoteIpFilter>();
            _services?.Invoke(builder.Services);
        });
        await App.StartAsync();
        // With port 0, the real address is known only from the server's addresses feature after
        // start.
        var address = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Client = new HttpClient { BaseAddress = new Uri(address) };
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        // IOException is swallowed so that files still held open do not make disposal fail.
        try { Directory.Delete(DataDirectory, recursive: true); } catch (IOException) { }
    }

    private sealed class RemoteIpFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextMiddleware) =>
            {
                if (context.Request.Headers.TryGetValue(RemoteIpHeader, out var ip))
                    context.Connection.RemoteIpAddress = IPAddress.Parse(ip!);
                return nextMiddleware(context);
            });
            next(app);
        };
    }
}

/// <summary>A manual operation as a module would contribute one: reports each step, then its total.</summary>
public sealed record CountTo(int Steps);

/// <summary>
/// Reports one progress entry per step, with percent as integer i*100/Steps, so 3 steps give 33, 66
/// and 100. With 0 steps the loop never runs and nothing is divided.
/// </summary>
public sealed class CountToOperation : IManualOperation<CountTo>
{
    public async Task<OperationResult> ExecuteAsync(CountTo request, IProgress<OperationProgress> progress, CancellationToken cancellationToken)
    {
        for (var i = 1; i <= request.Steps; i++)
        {
            progress.Report(new OperationProgress(OperationStatus.Running, $"step {i}", i * 100 / request.Steps, i, request.Steps));
            // Yields after each report, so progress is sent between steps rather than all at the
            // end.
            await Task.Yield();
        }
        return OperationResult.Succeeded(new() { ["steps"] = request.Steps.ToString() }, TimeSpan.Zero);
    }
}
