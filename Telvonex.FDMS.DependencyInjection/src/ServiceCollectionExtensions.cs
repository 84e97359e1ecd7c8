/*
 * Registers the FDMS SDK in a service collection: a delegate fills an FdmsSdkBuilder, which is
 * validated and then drives every later choice. Those choices are the state store, the optional
 * cache and offline queue services, and the HTTP resilience policies. The builder itself is
 * registered as a singleton, and the client and certificate factory delegates read its
 * certificate, model and timeout settings each time they are invoked, not at registration. Base
 * URLs are resolved against IConfiguration only when a gateway client is built. The retry and
 * circuit breaker policies are attached to the named HTTP client "PublicZimraClient", retry first,
 * so retry is the outer handler.
 */
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Polly;
using Polly.Extensions.Http;
using Telvonex.FDMS;
using Telvonex.FDMS.Builders;
using Telvonex.FDMS.Contracts;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Configuration;
using Telvonex.FDMS.Contracts.Models;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Validation;
using Telvonex.FDMS.Diagnostics;
using Telvonex.FDMS.Data;
using Telvonex.FDMS.Operations;
using Telvonex.FDMS.Services;
using Telvonex.FDMS.Storage;
using Telvonex.FDMS.Validation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.DependencyInjection;

/// <summary>
/// Extension methods for registering FDMS SDK services with dependency injection.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds FDMS SDK services to the service collection.
    /// </summary>
    /// <param name="services">The service collection.</param>
    /// <param name="configure">Configuration delegate for the FDMS SDK.</param>
    /// <returns>The service collection for chaining.</returns>
    /// <remarks>
    /// <para>
    /// This method registers all FDMS SDK services including:
    /// </para>
    /// <list type="bullet">
    /// <item><description><see cref="IFdmsSdk"/> - Main SDK entry point (scoped)</description></item>
    /// <item><description><see cref="IDeviceOperations"/> - Device registration and status (scoped)</description></item>
    /// <item><description><see cref="IReceiptOperations"/> - Receipt submission (scoped)</description></item>
    /// <item><description><see cref="IFiscalDayOperations"/> - Fiscal day management (scoped)</description></item>
    /// <item><description><see cref="ISignatureService"/> - Signature generation (scoped)</description></item>
    /// <item><description><see cref="ICounterManager"/> - Counter tracking (scoped)</description></item>
    /// </list>
    /// </remarks>
    /// <example>
    /// <code>
    /// services.AddFdmsSdk(sdk => sdk
    ///     .AsTaxpayer(tin: "1234567890", taxpayerName: "Acme Corp")
    ///     .WithCertificate(cert)
    ///     .WithSqliteStorage(connectionString)
    ///     .UseTestEnvironment());
    /// </code>
    /// </example>
    public static IServiceCollection AddFdmsSdk(
        this IServiceCollection services,
        Action<IFdmsSdkBuilder> configure)
    {
        var builder = new FdmsSdkBuilder();
        configure(builder);
        // Validation runs before anything is added, so if it throws, the service collection is
        // left untouched.
        builder.Validate();

        // The state store goes in first; when the builder uses neither a storage provider nor a
        // custom store type, no IFdmsStateStore is registered here at all.
        RegisterStateStore(services, builder);

        // Register SDK core services
        services.AddSingleton<ISignatureStringBuilder, DefaultSignatureStringBuilder>();
        services.AddScoped<ISignatureService, SignatureService>();
        services.AddSingleton<IReceiptValidator, ReceiptValidator>();
        services.AddScoped<ICounterManager, CounterManager>();
        services.AddScoped<ITaxConfigurationService, TaxConfigurationService>();
        services.AddScoped<IFiscalCounterAccumulator, FiscalCounterAccumulator>();
        services.AddSingleton<IZimraFiscalGatewayClientFactory, ZimraFiscalGatewayClientFactory>();
        // Further IReceiptValidationRule registrations are added alongside this one when the rules
        // are resolved as IEnumerable, while a single resolve returns the last one registered.
        services.AddSingleton<IReceiptValidationRule, TaxIdPercentValidationRule>();

        // Register cache provider and options if caching is configured
        if (builder.CacheOptions.Enabled)
        {
            // With caching disabled, neither ICacheProvider nor CacheOptions is registered, so a
            // required resolve of either fails in that configuration.
            services.AddSingleton<ICacheProvider, MemoryCacheProvider>();
            services.AddSingleton<CacheOptions>(builder.CacheOptions);
        }

        // Register resilience options
        services.AddSingleton<ResilienceOptions>(builder.ResilienceOptions);

        // Register certificate options
        services.AddSingleton<CertificateOptions>(builder.CertificateOptions);

        // Register builder instance for access to certificate configuration
        services.AddSingleton(builder);

        // Register context-based FdmsClient factory
        // Func<int, IZimraFiscalGatewayClient> - keyed by deviceId
        services.AddScoped<Func<int, IZimraFiscalGatewayClient>>(sp =>
        {
            var factory = sp.GetRequiredService<IZimraFiscalGatewayClientFactory>();
            // The singleton builder is captured, so certificate changes made on that instance are
            // seen by every delegate created afterwards.
            var sdkBuilder = sp.GetRequiredService<FdmsSdkBuilder>();

            // The certificate comes from CertificateProvider for this device first; if there is no
            // provider or it returns null, the single configured Certificate is used. For example,
            // a provider that returns null for device 42 leaves device 42 on the shared
            // certificate.
            return deviceId =>
            {
                // Use certificate provider if available (for multi-device scenarios)
                var cert = sdkBuilder.CertificateProvider?.Invoke(deviceId) ?? sdkBuilder.Certificate;

                // The checks run in order of no certificate, then no private key, then expired,
                // and each throws before any client is built.
                if (cert == null)
                {
                    throw new InvalidOperationException(
                        $"No certificate available for device {deviceId}. " +
                        "Configure WithCertificate or WithCertificateProvider.");
                }

                if (!cert.HasPrivateKey)
                {
                    throw new InvalidOperationException(
                        $"Certificate for device {deviceId} (Subject: {cert.Subject}) does not contain a private key. " +
                        "Ensure the certificate was exported with its private key.");
                }

                if (cert.NotAfter < DateTime.UtcNow)
                {
                    throw new InvalidOperationException(
                        $"Certificate for device {deviceId} expired on {cert.NotAfter:O}. " +
                        "Provide a valid certificate.");
                }

                // TimeoutSeconds truncates the builder's TimeSpan, so a 30.9 second timeout
                // becomes 30.
                var config = new DeviceConfiguration
                {
                    BaseUrl = ResolveBaseUrl(sp, sdkBuilder),
                    DeviceModelName = sdkBuilder.DeviceModelName,
                    DeviceModelVersionNo = sdkBuilder.DeviceModelVersionNo,
                    ClientCertificate = cert,
                    TimeoutSeconds = (int)sdkBuilder.Timeout.TotalSeconds,
                    RetryAttempts = sdkBuilder.RetryAttempts,
                };

                // Every call builds a fresh client from the factory; nothing here caches clients
                // per device.
                return factory.CreateClient(config);
            };
        });

        // Certificate provider function - for services that need cert per device
        services.AddScoped<Func<int, X509Certificate2>>(sp =>
        {
            var sdkBuilder = sp.GetRequiredService<FdmsSdkBuilder>();
            // This is the same provider-then-default lookup as the client factory, but none of
            // that factory's null, private key or expiry checks are made.
            return deviceId => sdkBuilder.CertificateProvider?.Invoke(deviceId) ?? sdkBuilder.Certificate!;
        });

        // Register the single-device FdmsClient factory (legacy)
        services.AddScoped<Func<IZimraFiscalGatewayClient>>(sp =>
        {
            var factory = sp.GetRequiredService<IZimraFiscalGatewayClientFactory>();
            var sdkBuilder = sp.GetRequiredService<FdmsSdkBuilder>();
            // This legacy delegate ignores CertificateProvider and always uses the single
            // Certificate. When none is set, it falls back to a freshly generated self-signed
            // certificate.
            return () =>
            {
                var config = new DeviceConfiguration
                {
                    BaseUrl = ResolveBaseUrl(sp, sdkBuilder),
                    DeviceModelName = sdkBuilder.DeviceModelName,
                    DeviceModelVersionNo = sdkBuilder.DeviceModelVersionNo,
                    ClientCertificate = sdkBuilder.Certificate ?? CreateDummyCertificate(),
                    TimeoutSeconds = (int)sdkBuilder.Timeout.TotalSeconds,
                    RetryAttempts = sdkBuilder.RetryAttempts,
                };
                return factory.CreateClient(config);
            };
        });

        // Register operations (scoped to allow FdmsClient access)
        services.AddScoped<IDeviceOperations, DeviceOperations>();
        services.AddScoped<IReceiptOperations, ReceiptOperations>();
        services.AddScoped<IFiscalDayOperations, FiscalDayOperations>();
        services.AddScoped<IHealthOperations, HealthOperations>();

        // Register offline queue services when the offline queue is enabled
        if (builder.IsOfflineQueueEnabled)
        {
            // These services and their options exist only when the offline queue is enabled; the
            // facade below relies on that same flag.
            services.AddScoped<IOfflineQueueOperations, OfflineQueueOperations>();
            services.AddScoped<IOutboxProcessor, OutboxProcessor>();
            services.AddSingleton<OfflineQueueOptions>(builder.OfflineQueueOptions);

            // Register hosted service for background processing if enabled
            if (builder.OfflineQueueOptions.RunHostedProcessor)
            {
                // Without RunHostedProcessor, no OfflineQueueProcessor is registered to run in the
                // background.
                services.AddHostedService<OfflineQueueProcessor>();
            }
        }

        // Register main SDK facade
        services.AddScoped<IFdmsSdk>(sp =>
        {
            var deviceOps = sp.GetRequiredService<IDeviceOperations>();
            var receiptOps = sp.GetRequiredService<IReceiptOperations>();
            var fiscalDayOps = sp.GetRequiredService<IFiscalDayOperations>();
            var healthOps = sp.GetRequiredService<IHealthOperations>();
            // The flag is read from the captured builder. When the queue is disabled, null is
            // passed instead of resolving, because GetRequiredService would throw for services
            // that were never registered.
            var offlineQueueOps = builder.IsOfflineQueueEnabled
                ? sp.GetRequiredService<IOfflineQueueOperations>()
                : null;
            var outboxProcessor = builder.IsOfflineQueueEnabled
                ? sp.GetRequiredService<IOutboxProcessor>()
                : null;

            return new FdmsSdk(deviceOps, receiptOps, fiscalDayOps, healthOps, offlineQueueOps, outboxProcessor);
        });

        // Register named HTTP client with resilience policies
        var httpClientBuilder = services.AddHttpClient("PublicZimraClient");

        // Add retry policy
        httpClientBuilder.AddPolicyHandler((serviceProvider, _) =>
            CreateRetryPolicy(
                builder.RetryOptions,
                serviceProvider.GetRequiredService<ILoggerFactory>()));

        // Add circuit breaker if enabled
        if (builder.CircuitBreakerOptions.Enabled)
        {
            // Added after the retry handler, the breaker is the inner handler, so each retried
            // attempt counts toward its failures. While the circuit is open, the
            // BrokenCircuitException it throws is not an outcome the retry policy handles, so it
            // is not retried.
            httpClientBuilder.AddPolicyHandler((serviceProvider, _) =>
                CreateCircuitBreakerPolicy(
                    builder.CircuitBreakerOptions,
                    serviceProvider.GetRequiredService<ILoggerFactory>()));
        }

        // The same collection is returned so calls can be chained.
        return services;
    }

    /// <summary>
    /// Step 2 of the order documented on <see cref="IFdmsSdkBuilder.WithBaseUrl"/>: when the URL is still a built-in
    /// default (ForTest/ForProduction), <c>FdmsSdk:Options:TestBaseUrl</c> / <c>ProductionBaseUrl</c> (or the flat
    /// <c>FdmsSdk:</c> keys) from configuration take its place; a URL given to WithBaseUrl is used as is.
    /// </summary>
    private static string ResolveBaseUrl(IServiceProvider sp, FdmsSdkBuilder sdkBuilder)
    {
        // Only an exact, case-sensitive match with one of the builder's built-in URL constants
        // yields a key. Any other URL gives null, and configuration is never consulted.
        var key = sdkBuilder.BaseUrl switch
        {
            FdmsSdkBuilder.TestBaseUrl => "TestBaseUrl",
            FdmsSdkBuilder.ProductionBaseUrl => "ProductionBaseUrl",
            _ => null
        };
        // IConfiguration is optional; if the container has none, GetService returns null and the
        // builder URL is kept.
        var configuration = key is null ? null : sp.GetService<IConfiguration>();
        // The nested Options key wins over the flat key. For example, with both
        // FdmsSdk:Options:TestBaseUrl and FdmsSdk:TestBaseUrl set, the Options value is used.
        var configured = configuration?[$"FdmsSdk:Options:{key}"] ?? configuration?[$"FdmsSdk:{key}"];
        // A configured value that is empty or whitespace counts as absent and falls back to the
        // built-in URL.
        return string.IsNullOrWhiteSpace(configured) ? sdkBuilder.BaseUrl : configured;
    }

    private static void RegisterStateStore(IServiceCollection services, FdmsSdkBuilder builder)
    {
        // A storage provider takes precedence: this branch always returns, so a custom state store
        // type is looked at only when no provider is used.
        if (builder.UsesStorageProvider)
        {
            var provider = builder.StorageProvider;

            // For a singleton lifetime, the store is built once, on first resolve, and lives as
            // long as the container.
            if (provider!.Lifetime == ServiceLifetime.Singleton)
            {
                services.AddSingleton<IFdmsStateStore>(sp =>
                {
                    var logger = sp.GetRequiredService<ILogger<SqliteStateStore>>();

                    // A SQLite provider creates its own store and receives a SqliteStateStore
                    // logger; every other provider goes through a DbContext below.
                    if (provider is SqliteStorageProvider sqliteProvider)
                    {
                        return sqliteProvider.CreateStateStore(logger);
                    }

                    // The DbContext is created by hand rather than resolved, so the singleton
                    // store owns a single context for its whole lifetime.
                    var optionsBuilder = new DbContextOptionsBuilder<FiscalDbContext>();
                    provider.Configure(optionsBuilder);

                    var context = new FiscalDbContext(optionsBuilder.Options);
                    // The registration delegate is synchronous, so provider initialization is
                    // blocked on here, during the first resolve of the store.
                    provider.InitializeAsync(context).GetAwaiter().GetResult();

                    return new ProviderStateStore(
                        context,
                        sp.GetRequiredService<ILogger<ProviderStateStore>>(),
                        provider);
                });
                // The early return means the singleton path registers neither IStorageProvider nor
                // StorageInitializationService; initialization has already happened inline.
                return;
            }

            // AddDbContext registers FiscalDbContext as scoped by default, which matches the
            // scoped state store registered next.
            services.AddDbContext<FiscalDbContext>((_, options) => provider.Configure(options));

            // A provider can name its own state store type; otherwise ProviderStateStore is built
            // over the scoped context.
            if (provider.StateStoreType != null)
            {
                services.AddScoped(typeof(IFdmsStateStore), provider.StateStoreType);
            }
            else
            {
                services.AddScoped<IFdmsStateStore>(sp =>
                {
                    var context = sp.GetRequiredService<FiscalDbContext>();
                    var logger = sp.GetRequiredService<ILogger<ProviderStateStore>>();
                    return new ProviderStateStore(context, logger, provider);
                });
            }

            services.AddSingleton<IStorageProvider>(provider);
            // In this non-singleton path, provider initialization is left to the hosted
            // StorageInitializationService instead of happening at resolve time.
            services.AddHostedService<StorageInitializationService>();
            return;
        }

        if (builder.UsesCustomStateStore)
        {
            // A custom state store type is always registered as a singleton, whatever its own
            // dependencies are.
            services.AddSingleton(typeof(IFdmsStateStore), builder.CustomStateStoreType!);
        }
    }

    private static IAsyncPolicy<HttpResponseMessage> CreateRetryPolicy(
        RetryOptions options,
        ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger("Telvonex.FDMS.Resilience");

        // With explicit status codes, only those codes plus HttpRequestException are retried.
        // Without them, Polly's transient set is used: HttpRequestException, any 5xx status, and
        // 408.
        var policyBuilder = options.RetryableStatusCodes != null
            ? Policy<HttpResponseMessage>
                .HandleResult(r => options.RetryableStatusCodes.Contains((int)r.StatusCode))
                .Or<HttpRequestException>()
            : HttpPolicyExtensions.HandleTransientHttpError();

        return policyBuilder
            .WaitAndRetryAsync(
                options.MaxRetryAttempts,
                retryAttempt =>
                {
                    // The delay doubles with each attempt and is capped at MaxDelay. With a
                    // BaseDelay of 1s and a MaxDelay of 5s, attempts 1 to 4 wait 1s, 2s, 4s and
                    // then 5s, where the uncapped value would be 8s.
                    var delay = TimeSpan.FromTicks(
                        (long)(options.BaseDelay.Ticks * Math.Pow(2, retryAttempt - 1)));
                    return delay > options.MaxDelay ? options.MaxDelay : delay;
                },
                onRetry: (outcome, delay, retryAttempt, _) =>
                {
                    FdmsMetrics.RetryAttempts.Add(1);
                    // The log reason is the exception message when there is one, otherwise the
                    // HTTP status code of the failed response.
                    var reason = outcome.Exception?.Message ?? $"HTTP {(int?)outcome.Result?.StatusCode}";
                    logger.LogWarning(
                        "Retry attempt {RetryAttempt}/{MaxRetries} after {Delay}ms. Reason: {Reason}",
                        retryAttempt,
                        options.MaxRetryAttempts,
                        delay.TotalMilliseconds,
                        reason);
                });
    }

    private static IAsyncPolicy<HttpResponseMessage> CreateCircuitBreakerPolicy(
        CircuitBreakerOptions options,
        ILoggerFactory loggerFactory)
    {
        var logger = loggerFactory.CreateLogger("Telvonex.FDMS.Resilience");

        // The breaker handles the same transient set as the default retry, even when the retry
        // policy uses custom status codes. It opens after FailureThreshold consecutive handled
        // failures and stays open for BreakDuration; for example, a threshold of 5 and a duration
        // of 30s reject calls for 30s after the fifth failure in a row.
        return HttpPolicyExtensions
            .HandleTransientHttpError()
            .CircuitBreakerAsync(
                options.FailureThreshold,
                options.BreakDuration,
                onBreak: (outcome, breakDuration) =>
                {
                    // Each opening of the circuit increments the trip metric once, and the last
                    // failure is logged as the reason.
                    FdmsMetrics.CircuitBreakerTrips.Add(1);
                    var reason = outcome.Exception?.Message ?? $"HTTP {(int?)outcome.Result?.StatusCode}";
                    logger.LogWarning(
                        "Circuit breaker opened for {BreakDuration}ms after {FailureThreshold} failures. Last failure: {Reason}",
                        breakDuration.TotalMilliseconds,
                        options.FailureThreshold,
                        reason);
                },
                onReset: () => logger.LogInformation("Circuit breaker reset - connection restored"));
    }

    /// <summary>
    /// A new 2048-bit RSA key and a self-signed certificate valid for one day are made on every
    /// call.
    /// </summary>
    private static X509Certificate2 CreateDummyCertificate()
    {
        // Create a dummy certificate for use when no certificate is provided
        // This is used for non-signed operations like certificate verification
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest(
            "CN=DummyPublicClient",
            rsa,
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.RSASignaturePadding.Pkcs1);

        return request.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
    }
}
