using System.Security.Cryptography.X509Certificates;
using Telvonex.Dalrofen.GrpcService.Debtors;
using Telvonex.Dalrofen.GrpcService.HumanResources;
using Telvonex.Dalrofen.GrpcService.Receipting;
using CalvoRia.ErpPlugin.Dalrofen.Services;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Plugins;
using CalvoRia.SharedKernel.Contracts.Services;
using CalvoRia.SharedKernel.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Polly;
using Polly.Retry;

namespace CalvoRia.ErpPlugin.Dalrofen;

/// <summary>
/// DI registration and feed factories for the Dalrofen ERP plugin (CashBook variant).
/// <para>
/// The Dalrofen API is gRPC-only: the app server hosts the gRPC API and this plugin
/// calls it as a typed client. The single
/// <see cref="DalrofenConfigurationKeys.GrpcServiceUrl"/> configuration value is the gRPC
/// endpoint the typed clients are built from.
/// </para>
/// </summary>
public class DalrofenErpModule : IErpProviderModule
{
    /// <inheritdoc />
    public string ProviderKey => "Dalrofen";

    /// <inheritdoc />
    public AccountNumberKind AccountNumberKind => AccountNumberKind.Numeric;

    /// <inheritdoc />
    public bool SupportsUnboundedAccountRange => true;

    /// <inheritdoc />
    public IServiceCollection RegisterServices(IServiceCollection services, IConfiguration configuration)
    {
        using var bootstrapLoggerFactory = LoggerFactory.Create(static config => config.AddConsole());
        var bootstrapLogger = bootstrapLoggerFactory.CreateLogger<DalrofenErpModule>();

        var section = configuration.GetSection(DalrofenConfigurationKeys.SectionName);
        services.Configure<DalrofenConfig>(section);

        // Bootstrap-time default, used only when a URL is unset.
        var grpcServiceUrl = configuration[DalrofenConfigurationKeys.GetFullKey(
            DalrofenConfigurationKeys.GrpcServiceUrl)] ?? "https://localhost:7001";

        if (string.IsNullOrWhiteSpace(grpcServiceUrl))
        {
            bootstrapLogger.LogWarning(
                "Dalrofen gRPC service URL not configured. Using default: {DefaultUrl}",
                "https://localhost:7001");
            grpcServiceUrl = "https://localhost:7001";
        }

        bootstrapLogger.LogInformation(
            "Registering Dalrofen gRPC clients targeting {GrpcServiceUrl}", grpcServiceUrl);

        var isHttps = grpcServiceUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        var bypassSsl = bool.TryParse(
            configuration[DalrofenConfigurationKeys.GetFullKey(DalrofenConfigurationKeys.BypassSslValidation)],
            out var parsedBypassSsl) && parsedBypassSsl;

        if (isHttps && bypassSsl)
        {
            bootstrapLogger.LogWarning(
                "Dalrofen gRPC SSL certificate validation is bypassed. Disable ErpSettings:Dalrofen:BypassSslValidation when proper certificates are installed");
        }

        // Shared handler chain for the three Dalrofen clients.
        services.AddSingleton<DalrofenApiKeyInterceptor>();
        services.TryAddSingleton<IErpProviderHold>(static _ => new ErpProviderHold(TimeProvider.System));
        // Placed after the API-key interceptor in each client's chain.
        services.AddSingleton<DalrofenSchemaBehindInterceptor>();

        // ReceiptingService client with typed resilience — only read calls are
        // retried; the receipt post is never retried.
        services.AddGrpcClient<ReceiptingService.ReceiptingServiceClient>(options =>
        {
            options.Address = new Uri(grpcServiceUrl);
        })
        .ConfigurePrimaryHttpMessageHandler(() => CreateHttpHandler(isHttps, bypassSsl))
        .AddInterceptor<DalrofenApiKeyInterceptor>()
        .AddInterceptor<DalrofenSchemaBehindInterceptor>()
        .AddStandardResilienceHandler(options =>
        {
            options.CircuitBreaker.SamplingDuration = TimeSpan.FromSeconds(60);
            options.CircuitBreaker.FailureRatio = 0.5;
            options.CircuitBreaker.MinimumThroughput = 3;
            options.CircuitBreaker.BreakDuration = TimeSpan.FromMinutes(1);

            options.Retry.MaxRetryAttempts = 3;
            options.Retry.BackoffType = DelayBackoffType.Exponential;

            options.AttemptTimeout.Timeout = TimeSpan.FromSeconds(30);
            options.TotalRequestTimeout.Timeout = TimeSpan.FromMinutes(2);

            // Limit retries to read calls on top of the standard outage/timeout set.
            ReceiptingRetryPolicy.ApplyTo(options.Retry);
        });

        // DebtorsService client — longer-running reads.
        services.AddGrpcClient<DebtorsService.DebtorsServiceClient>(options =>
        {
            options.Address = new Uri(grpcServiceUrl);
        })
        .ConfigurePrimaryHttpMessageHandler(() => CreateHttpHandler(isHttps, bypassSsl))
        .AddInterceptor<DalrofenApiKeyInterceptor>()
        .AddInterceptor<DalrofenSchemaBehindInterceptor>()
        .AddStandardResilienceHandler(options =>
        {
            options.AttemptTimeout.Timeout = TimeSpan.FromMinutes(15);
            options.TotalRequestTimeout.Timeout = TimeSpan.FromMinutes(35);

            options.CircuitBreaker.SamplingDuration = TimeSpan.FromMinutes(30);
            options.CircuitBreaker.FailureRatio = 0.5;
            options.CircuitBreaker.MinimumThroughput = 3;
            options.CircuitBreaker.BreakDuration = TimeSpan.FromMinutes(2);

            options.Retry.MaxRetryAttempts = 2;
            options.Retry.BackoffType = DelayBackoffType.Exponential;
        });

        // IErpService is keyed by the provider key, so a combined module can hold several
        // providers' services without colliding.
        services.AddScoped<DalrofenErpService>();
        services.AddKeyedScoped<IErpService, DalrofenErpService>(ProviderKey);
        // gRPC-based balance and rate read feeds.
        services.AddKeyedScoped<IErpDebtorBalanceFeed, DalrofenDebtorBalanceFeed>(ProviderKey);
        services.AddKeyedScoped<IErpCurrencyRateFeed, DalrofenCurrencyRateFeed>(ProviderKey);
        services.AddKeyedScoped<IErpSettlementPoster, DalrofenSettlementPoster>(ProviderKey);

        // HR service (Payslips) — registered only when the Payslips module is enabled.
        if (configuration.GetValue<bool>("Modules:Payslips:Enabled", false))
        {
            services.AddGrpcClient<HumanResourcesService.HumanResourcesServiceClient>(options =>
            {
                options.Address = new Uri(grpcServiceUrl);
            })
            .ConfigurePrimaryHttpMessageHandler(() => CreateHttpHandler(isHttps, bypassSsl))
            .AddInterceptor<DalrofenApiKeyInterceptor>()
            .AddInterceptor<DalrofenSchemaBehindInterceptor>()
            .AddStandardResilienceHandler(options =>
            {
                options.AttemptTimeout.Timeout = TimeSpan.FromSeconds(30);
                options.TotalRequestTimeout.Timeout = TimeSpan.FromMinutes(2);

                options.CircuitBreaker.SamplingDuration = TimeSpan.FromSeconds(60);
                options.CircuitBreaker.FailureRatio = 0.5;
                options.CircuitBreaker.MinimumThroughput = 3;
                options.CircuitBreaker.BreakDuration = TimeSpan.FromMinutes(1);

                options.Retry.MaxRetryAttempts = 3;
                options.Retry.BackoffType = DelayBackoffType.Exponential;
            });

            services.AddKeyedScoped<IPayslipService, DalrofenPayslipService>(
                ProviderKey);
        }

        bootstrapLogger.LogInformation("Dalrofen gRPC plugin registered successfully");
        return services;
    }

    /// <summary>
    /// Creates an HTTP message handler for a gRPC client.
    /// <para>
    /// HTTP/2 over TLS is negotiated via ALPN; the handler is not downgraded to
    /// HTTP/1.1. When certificate validation is bypassed the relaxation applies to
    /// HTTPS only.
    /// </para>
    /// <para>
    /// <see cref="SocketsHttpHandler.EnableMultipleHttp2Connections"/> is enabled so the
    /// handler opens a new connection when the per-connection concurrent-stream
    /// ceiling is hit.
    /// </para>
    /// </summary>
    /// <param name="isHttps">Whether the configured gRPC service URL uses HTTPS.</param>
    /// <param name="bypassSsl">Whether TLS certificate validation should be bypassed.</param>
    /// <returns>A configured <see cref="HttpMessageHandler"/>.</returns>
    /// <remarks>
    /// Public so a test can assert the transport configuration directly — the
    /// concurrency behaviour itself only surfaces against a real HTTP/2 server.
    /// </remarks>
    public static HttpMessageHandler CreateHttpHandler(bool isHttps, bool bypassSsl)
    {
        var handler = new SocketsHttpHandler
        {
            EnableMultipleHttp2Connections = true,
        };

        if (isHttps && bypassSsl)
        {
            handler.SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback =
                    static (_, _, _, _) => true,
            };
        }

        return handler;
    }
}
