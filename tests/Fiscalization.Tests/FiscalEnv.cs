/*
 * Builds one fiscalisation environment per test. It takes a unique device id from a shared counter
 * and a temp directory, registers the device at the in-process gateway, and saves the returned
 * certificate as a PFX. A service provider is then assembled by AddModules from in-memory settings
 * pointing at that gateway, device and file. Hangfire enqueues land in InlineJobs and run later
 * through RunEnqueuedAsync, each in a fresh scope. The ERP is a DispatchProxy that answers only
 * transaction lookups, from a static dictionary filled by Sale. StartAsync migrates the module's
 * database before returning; DisposeAsync disposes the provider, clears SQLite pools and deletes
 * the directory.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using CalvoRia.Modules.Fiscalization.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Modules;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Hangfire;
using Hangfire.Common;
using Hangfire.States;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Telvonex.FDMS.Contracts;
using Telvonex.FDMS.DependencyInjection;

namespace Fiscalization.Tests;

/// <summary>
/// One fiscal device per test: registered at the in-process FdmsGateway stand-in, its PFX on disk,
/// the module registered through the kernel's AddModules against a fresh data directory.
/// </summary>
public sealed class FiscalEnv : IAsyncDisposable
{
    /// <summary>
    /// Static across the test run and advanced with Interlocked.Increment, so environments created
    /// in parallel get distinct ids; the first is 7001.
    /// </summary>
    private static int _nextDevice = 7000;
    private readonly string _dir;

    public ServiceProvider Services { get; }
    public InlineJobs Jobs { get; } = new();
    public int DeviceId { get; }

    /// <summary>
    /// Public so a test can build an environment without registering a device or migrating, as the
    /// missing-certificate test does with device id 0.
    /// </summary>
    public FiscalEnv(string dir, int deviceId, IConfiguration config)
    {
        _dir = dir;
        DeviceId = deviceId;
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton(config)
            .AddSingleton<ICurrentUserService, TestUser>()
            .AddSingleton<IBackgroundJobClient>(Jobs)
            .AddScoped(_ => DispatchProxy.Create<IErpService, FakeErp>());
        services.AddModules(config);
        Services = services.BuildServiceProvider();
    }

    public static async Task<FiscalEnv> StartAsync()
    {
        var gateway = await Gateway.UrlAsync();
        var deviceId = Interlocked.Increment(ref _nextDevice);
        var dir = Directory.CreateTempSubdirectory("fiscal-").FullName;
        var pfx = Path.Combine(dir, "device.pfx");
        // Writes the PFX at the same path and with the same password given as
        // Fdms:DeviceCertificateFilePath and Fdms:DeviceCertificatePassword below.
        await RegisterDeviceAsync(gateway, deviceId, dir, pfx);

        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DataDirectory"] = dir,
            ["Fdms:IsEnabled"] = "true",
            ["Fdms:ApiUrl"] = gateway,
            ["Fdms:DeviceId"] = deviceId.ToString(),
            ["Fdms:DeviceCertificateFilePath"] = pfx,
            ["Fdms:DeviceCertificatePassword"] = "pfx-pass",
            ["Fdms:VendorName"] = "CalvoRia Test",
            ["Fdms:VendorTIN"] = "1000000001",
            ["Fdms:ServiceTaxes:EXEMPT-SVC"] = "1",
        }).Build();

        var env = new FiscalEnv(dir, deviceId, config);
        using var scope = env.Services.CreateScope();
        await scope.ServiceProvider.GetRequiredService<FiscalizationDbContext>().Database.MigrateAsync();
        return env;
    }

    /// <summary>Registers the device through the SDK (CSR → certificate) on the module's own SDK store.</summary>
    private static async Task RegisterDeviceAsync(string gateway, int deviceId, string dir, string pfx)
    {
        // A separate, short-lived provider used only for registration; its SDK storage sits under
        // dir/fdms, and it is disposed once the PFX is written.
        await using var sp = new ServiceCollection().AddLogging()
            .AddFdmsSdk(b => b.WithBaseUrl(gateway).WithDevice("SoltevikSyncEngine", "1.0").WithStorage(Path.Combine(dir, "fdms"), "fdms.db"))
            .BuildServiceProvider();
        using var scope = sp.CreateScope();
        var sdk = scope.ServiceProvider.GetRequiredService<IFdmsSdk>();
        var registered = await sdk.Device.RegisterAsync(deviceId, await Gateway.ProvisionAsync(deviceId), $"SN-{deviceId}");
        // Fails the test here with the SDK's error messages if registration did not succeed.
        Assert.True(registered.IsSuccess, string.Join("; ", registered.Errors.Select(e => e.Message)));
        // Combines certificate and private key so the PFX export carries the key; the using
        // disposes the in-memory certificate after the export.
        using var cert = X509Certificate2.CreateFromPem(registered.Value!.CertificatePem, registered.Value.PrivateKeyPem);
        await File.WriteAllBytesAsync(pfx, cert.Export(X509ContentType.Pfx, "pfx-pass"));
    }

    public T Get<T>(IServiceScope scope) where T : notnull => scope.ServiceProvider.GetRequiredService<T>();

    /// <summary>Runs the jobs the recurring triggers enqueued, as Hangfire's worker would.</summary>
    public async Task RunEnqueuedAsync()
    {
        // TryDequeue is re-checked each pass, so a job enqueued while another runs is also run
        // before this returns.
        while (Jobs.Queue.TryDequeue(out var job))
        {
            using var scope = Services.CreateScope();
            // job.Type must be registered in the container, and each job gets its own scope like a
            // worker execution.
            var target = scope.ServiceProvider.GetRequiredService(job.Type);
            // Every job method must return a Task; the cast fails otherwise. A fault in an async
            // job surfaces here through the awaited task.
            await (Task)job.Method.Invoke(target, job.Args.ToArray())!;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Totals are summed from the lines. For example, lines of 115 (VAT 15) and 20 (VAT 0) give
    /// TotalAmount 135 and TotalVatAmount 15.
    /// </summary>
    public static GenericErpTransactionDto Sale(string id, params (string Description, string? Code, decimal? Rate, decimal Amount, decimal Vat)[] lines)
    {
        var transaction = new GenericErpTransactionDto
        {
            ReceiptInfo = new ReceiptInfo
            {
                TransactionId = id,
                TotalAmount = lines.Sum(l => l.Amount),
                TotalVatAmount = lines.Sum(l => l.Vat),
                Currency = "USD",
                TransactionDate = DateTimeOffset.UtcNow,
                PaymentMethod = "Cash",
            },
            Customer = new CustomerInfo { AccountNumber = "ACC-1", Name = "", Address = new AddressInfo() },
            LineItems = lines.Select(l => new TransactionLineItem
            {
                ServiceType = "Service", Description = l.Description, ServiceCode = l.Code, TaxRate = l.Rate, Amount = l.Amount, VatAmount = l.Vat,
            }).ToList(),
            TaxInfo = new TaxInfo { TotalVatAmount = lines.Sum(l => l.Vat), VatByRates = [], VatByCategories = [] },
        };
        // Stored by id in the static dictionary shared by all environments, so ids must be unique
        // across tests; a reused id replaces the earlier transaction.
        FakeErp.Transactions[id] = transaction;
        return transaction;
    }
}

public sealed class TestUser : ICurrentUserService
{
    /// <summary>
    /// Guid.Empty for every call, so all work is attributed to the same user id.
    /// </summary>
    public Guid UserId => Guid.Empty;
}

/// <summary>Hangfire client that keeps enqueued jobs for <see cref="FiscalEnv.RunEnqueuedAsync"/>.</summary>
public sealed class InlineJobs : IBackgroundJobClient
{
    public ConcurrentQueue<Job> Queue { get; } = new();

    /// <summary>
    /// Only records the job, whatever the state; the returned id is the queue length after enqueue,
    /// e.g. "1" for the first job in an empty queue.
    /// </summary>
    public string Create(Job job, IState state)
    {
        Queue.Enqueue(job);
        return Queue.Count.ToString();
    }

    /// <summary>
    /// Reports every state change as not applied.
    /// </summary>
    public bool ChangeState(string jobId, IState state, string expectedState) => false;
}

/// <summary>The ERP as the module reads it: only GetFullTransactionAsync is called.</summary>
public class FakeErp : DispatchProxy
{
    public static readonly ConcurrentDictionary<string, GenericErpTransactionDto> Transactions = new();

    /// <summary>
    /// Any member other than GetFullTransactionAsync throws NotSupportedException naming it.
    /// args[0] is taken as the transaction id, and an unknown id returns an Erp.NotFound error.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        if (targetMethod?.Name != nameof(IErpService.GetFullTransactionAsync))
            throw new NotSupportedException(targetMethod?.Name);
        return Task.FromResult(Transactions.TryGetValue((string)args![0]!, out var t)
            ? (ErrorOr<GenericErpTransactionDto>)t
            : Error.NotFound("Erp.NotFound", "No such transaction"));
    }
}
