// Stand-in for Telvonex.GalviTia.Core.Hosting's registration (maker's library, not available): AddGalviTia with its
// options, the background checker that runs every registered dependency check on DefaultInterval, and the
// ReadinessGate, opened once the host has started.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Telvonex.GalviTia.Core.Abstractions;
using Telvonex.GalviTia.Core.Aggregation;

namespace Telvonex.GalviTia.Core.Hosting;

public sealed class GalviTiaOptions
{
    public TimeSpan DefaultInterval { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How long a new status must hold before observers are told of the transition.</summary>
    public TimeSpan TransitionDebounce { get; set; } = TimeSpan.Zero;

    internal List<Type> ObserverTypes { get; } = [];

    public GalviTiaOptions RegisterObserver<TObserver>() where TObserver : class, IDependencyStatusObserver
    {
        ObserverTypes.Add(typeof(TObserver));
        return this;
    }
}

public static class GalviTiaServiceCollectionExtensions
{
    /// <summary>Monitors the app's health-check registrations as dependencies.</summary>
    public static IServiceCollection AddGalviTia(this IServiceCollection services, Action<GalviTiaOptions> configure)
    {
        var options = new GalviTiaOptions();
        configure(options);
        services.AddOptions<GalviTiaOptions>().Configure(o =>
        {
            o.DefaultInterval = options.DefaultInterval;
            o.TransitionDebounce = options.TransitionDebounce;
        });
        foreach (var observer in options.ObserverTypes)
        {
            services.TryAddEnumerable(ServiceDescriptor.Singleton(typeof(IDependencyStatusObserver), observer));
        }
        services.AddHealthChecks();
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<DependencyStatusAggregator>();
        services.AddHostedService<DependencyCheckService>();
        services.TryAddSingleton<ReadinessGate>();
        services.AddHostedService<ReadinessGateOpener>();
        return services;
    }
}

/// <summary>Opens the readiness gate once the application has started, so gated services begin their work then.</summary>
internal sealed class ReadinessGateOpener(ReadinessGate gate, IHostApplicationLifetime lifetime) : IHostedService
{
    public Task StartAsync(CancellationToken cancellationToken)
    {
        lifetime.ApplicationStarted.Register(gate.Open);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

internal sealed class DependencyCheckService(DependencyStatusAggregator aggregator, IOptions<GalviTiaOptions> options, ILogger<DependencyCheckService> logger)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var timer = new PeriodicTimer(options.Value.DefaultInterval);
        do
        {
            try
            {
                await aggregator.RunNowAsync(cancellationToken: stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                logger.LogWarning(ex, "GalviTia dependency check round failed");
            }
        }
        while (await timer.WaitForNextTickAsync(stoppingToken));
    }
}
