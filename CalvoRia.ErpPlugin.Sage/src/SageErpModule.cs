using CalvoRia.ErpPlugin.Sage.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Plugins;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Polly;
using Polly.Extensions.Http;
using Telvonex.SagePastel.Bridge.Client;
using Telvonex.SagePastel.Bridge.Contracts;

namespace CalvoRia.ErpPlugin.Sage;

/// <summary>
/// DI registration for the Sage plug-in: a typed HttpClient for the Sage Pastel Bridge
/// (<see cref="SageConfig.BridgeUrl"/>, the X-Bridge-Secret header, <see cref="SageConfig.TimeoutSeconds"/>
/// and <see cref="SageConfig.RetryAttempts"/> Polly retries on transient failures) and the services keyed "Sage".
/// </summary>
public class SageErpModule : IErpProviderModule
{
    /// <inheritdoc />
    public string ProviderKey => "Sage";

    /// <inheritdoc />
    public IServiceCollection RegisterServices(IServiceCollection services, IConfiguration configuration)
    {
        var section = configuration.GetSection(SageConfigurationKeys.SectionName);
        services.Configure<SageConfig>(section);
        var config = section.Get<SageConfig>() ?? new SageConfig();

        // Every bridge write is keyed by our own id (payment id, receipt id, leg reference), so a retried
        // call finds the first one's booking instead of booking twice.
        services.AddHttpClient<IPastelBridgeClient, PastelBridgeClient>(http =>
            {
                http.BaseAddress = new Uri(config.BridgeUrl.TrimEnd('/') + "/");
                http.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds);
                http.DefaultRequestHeaders.Add(BridgeRoutes.SecretHeader, config.BridgeSharedSecret);
            })
            .AddPolicyHandler(HttpPolicyExtensions.HandleTransientHttpError()
                .WaitAndRetryAsync(config.RetryAttempts, attempt => TimeSpan.FromMilliseconds(200 * Math.Pow(2, attempt - 1))));

        services.AddKeyedScoped<IErpService, SageErpService>(ProviderKey);
        services.AddKeyedScoped<IErpSettlementPoster, SageSettlementPoster>(ProviderKey);
        services.AddKeyedScoped<IErpCounterLedger, SageCounterLedger>(ProviderKey);
        return services;
    }
}
