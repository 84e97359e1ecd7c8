using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Microsoft.Extensions.Logging;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Configuration;
using Telvonex.FDMS.Contracts.Models;
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Handlers;
using Polly;
using Polly.Extensions.Http;

namespace Telvonex.FDMS.Services
{
    /// <summary>
    /// Implementation of the IZimraFiscalGatewayClientFactory interface to create instances of IZimraFiscalGatewayClient.
    /// </summary>
    internal class ZimraFiscalGatewayClientFactory : IZimraFiscalGatewayClientFactory, IDisposable
    {
        private readonly ConcurrentDictionary<string, HandlerEntry> _handlerCache = new();
        private readonly IHttpClientFactory _httpClientFactory;

        private readonly ILogger<ZimraFiscalGatewayClient> _clientLogger;
        private readonly ILogger<ZimraFiscalGatewayClientFactory> _factoryLogger;
        private readonly IReceiptValidator _receiptValidator;
        private readonly CertificateOptions _certificateOptions;
        private readonly ResilienceOptions _resilienceOptions;
        private readonly Timer _evictionTimer;

        public ZimraFiscalGatewayClientFactory(
            IHttpClientFactory httpClientFactory,
            ILogger<ZimraFiscalGatewayClient> clientLogger,
            ILogger<ZimraFiscalGatewayClientFactory> factoryLogger,
            IReceiptValidator receiptValidator,
            CertificateOptions certificateOptions,
            ResilienceOptions resilienceOptions)
        {
            _httpClientFactory = httpClientFactory;
            _clientLogger = clientLogger;
            _factoryLogger = factoryLogger;
            _receiptValidator = receiptValidator;
            _certificateOptions = certificateOptions;
            _resilienceOptions = resilienceOptions;
            // Eviction runs every minute starting one minute after construction. An expired
            // handler can therefore outlive its lifetime by up to a minute unless CreateClient
            // replaces it sooner.
            _evictionTimer =
                new(
                    EvictExpiredHandlers,
                    null,
                    TimeSpan.FromMinutes(1),
                    TimeSpan.FromMinutes(1));
        }

        /// <summary>
        /// Creates a new instance of <see cref="IZimraFiscalGatewayClient"/> initialized with the specified device configuration.
        /// </summary>
        /// <remarks>Use this method to obtain a client tailored to the settings provided in <paramref
        /// name="configuration"/>. The returned client is ready to interact with devices using the supplied
        /// configuration parameters.</remarks>
        /// <param name="configuration">The configuration settings for the device, including client certificate, device model information, base
        /// URL, timeout, and retry attempts. The client certificate must not be null, must be valid for the current
        /// date, and must contain a private key.</param>
        /// <returns>An <see cref="IZimraFiscalGatewayClient"/> instance configured to use the specified device settings.</returns>
        /// <exception cref="ArgumentException">Thrown if <paramref name="configuration"/> does not contain a valid client certificate with a private key.</exception>
        /// <exception cref="InvalidOperationException">Thrown if the client certificate is expired.</exception>
        public IZimraFiscalGatewayClient CreateClient(DeviceConfiguration configuration)
        {
            _factoryLogger.LogDebug("Creating a new fiscal gateway client for BaseUrl: {BaseUrl}", configuration.BaseUrl);

            // Validate certificate
            if (configuration.ClientCertificate is null)
            {
                throw new ArgumentException("ClientCertificate cannot be null.", nameof(configuration));
            }
            if (!configuration.ClientCertificate.HasPrivateKey)
            {
                throw new ArgumentException("The provided certificate must contain a private key.", nameof(configuration));
            }
            // NotAfter is compared with UtcNow as-is. The certificate's DateTime kind therefore
            // decides whether this check is off by the local UTC offset.
            if (configuration.ClientCertificate.NotAfter < DateTime.UtcNow)
            {
                throw new InvalidOperationException(
                    $"Client certificate expired on {configuration.ClientCertificate.NotAfter:O}. " +
                    $"Provide a valid certificate via {nameof(IFdmsSdkBuilder.WithCertificate)} or {nameof(IFdmsSdkBuilder.WithCertificateProvider)}.");
            }
            // A positive value below ExpiryWarningDays only logs a warning and the client is still
            // created. For example, 12.4 days left against 30 warning days logs "12 days".
            double daysUntilExpiry = (configuration.ClientCertificate.NotAfter - DateTime.UtcNow).TotalDays;
            if (daysUntilExpiry <= _certificateOptions.ExpiryWarningDays)
            {
                _factoryLogger.LogWarning(
                    "Client certificate expires in {Days:F0} days (on {ExpiryDate:O}). Consider renewing soon.",
                    daysUntilExpiry,
                    configuration.ClientCertificate.NotAfter);
            }


            // Fetch or create cached handler
            var certThumbprint = configuration.ClientCertificate.Thumbprint;
            // The cache is keyed by certificate thumbprint, so every configuration sharing a
            // certificate reuses one handler, and with it one circuit-breaker state. An entry
            // older than HandlerLifetimeMinutes is replaced here even before the timer evicts it.
            // AddOrUpdate may run the factory delegates more than once under contention, so a
            // losing handler can be built and never cached.
            var innerHandler = _handlerCache.AddOrUpdate(
                certThumbprint,
                _ => CreateHandlerEntry(configuration),
                (_, existing) =>
                {
                    // If entry is expired, create a new one and mark the old for disposal
                    if (existing.IsExpired(TimeSpan.FromMinutes(_resilienceOptions.HandlerLifetimeMinutes)))
                    {
                        existing.MarkForDisposal();
                        return CreateHandlerEntry(configuration);
                    }
                    return existing;
                }).Handler;

            // Create HTTP client with the cached handler
            var httpClient = new HttpClient(innerHandler, false)
            {
                BaseAddress = new Uri(configuration.BaseUrl),
                Timeout = TimeSpan.FromSeconds(configuration.TimeoutSeconds)
            };

            // Headers.Add validates the value, so a null or malformed model name or version throws
            // here.
            httpClient.DefaultRequestHeaders.Add("DeviceModelName", configuration.DeviceModelName);
            httpClient.DefaultRequestHeaders.Add("DeviceModelVersion", configuration.DeviceModelVersionNo);
            httpClient.DefaultRequestHeaders.Add("X-SDK-Version", "3.0");
            httpClient.DefaultRequestHeaders.Add("X-API-Version", "1.0");

            // Create the public HTTP client (without client certificate)
            var httpClientPublic = _httpClientFactory.CreateClient("PublicZimraClient");
            httpClientPublic.BaseAddress = new Uri(configuration.BaseUrl);
            httpClientPublic.DefaultRequestHeaders.Add("DeviceModelName", configuration.DeviceModelName);
            httpClientPublic.DefaultRequestHeaders.Add("DeviceModelVersion", configuration.DeviceModelVersionNo);
            httpClientPublic.DefaultRequestHeaders.Add("X-SDK-Version", "3.0");
            httpClientPublic.DefaultRequestHeaders.Add("X-API-Version", "1.0");

            // Create the client with the configured HTTP handler
            // and the public HTTP client
            return new ZimraFiscalGatewayClient(httpClientPublic, httpClient, _clientLogger, _receiptValidator);
        }


        /// <summary>
        /// Builds a new handler entry composed of an HttpClientHandler (with client cert) wrapped by a PollyDelegatingHandler.
        /// </summary>
        private HandlerEntry CreateHandlerEntry(DeviceConfiguration configuration)
        {
            var innerHandler = new HttpClientHandler();
            // The null-forgiving operator relies on CreateClient rejecting a null certificate
            // before any handler is built.
            innerHandler.ClientCertificates.Add(configuration.ClientCertificate!);
            // Manual mode makes the handler present only the certificates added here, with no
            // automatic selection from the certificate store.
            innerHandler.ClientCertificateOptions = ClientCertificateOption.Manual;

            var retryPolicy = HttpPolicyExtensions
                                .HandleTransientHttpError()
                                .WaitAndRetryAsync(
                                    configuration.RetryAttempts,
                                    retry => TimeSpan.FromSeconds(Math.Pow(2, retry)));

            var circuitBreakerPolicy = HttpPolicyExtensions
                .HandleTransientHttpError()
                .CircuitBreakerAsync(
                    handledEventsAllowedBeforeBreaking: Math.Max(configuration.RetryAttempts + 2, 5),
                    durationOfBreak: TimeSpan.FromSeconds(30));

            var pollyHandler = new PollyDelegatingHandler(retryPolicy, circuitBreakerPolicy)
            {
                InnerHandler = innerHandler
            };

            return new HandlerEntry(pollyHandler);
        }

        /// <summary>
        /// Evicts expired handler entries from the cache and marks them for disposal.
        /// </summary>
        private void EvictExpiredHandlers(object? state)
        {
            var lifetime = TimeSpan.FromMinutes(_resilienceOptions.HandlerLifetimeMinutes);
            foreach (var kvp in _handlerCache)
            {
                // TryRemove only succeeds for the thread that actually removes the key, so each
                // removed entry is marked exactly once per removal. An entry that CreateClient has
                // just replaced is not affected by this call.
                if (kvp.Value.IsExpired(lifetime) &&
                    _handlerCache.TryRemove(kvp.Key, out var entry))
                {
                    entry.MarkForDisposal();
                    _factoryLogger.LogDebug("Evicted expired handler for thumbprint {Thumbprint}", kvp.Key);
                }
            }
        }

        /// <summary>
        /// Disposes the eviction timer and all cached handlers, ensuring that resources are released properly.
        /// </summary>
        public void Dispose()
        {
            // The timer is stopped first so that a tick cannot evict entries while they are being
            // drained. Handlers are still released once no client uses them, after this method
            // returns.
            _evictionTimer.Dispose();
            foreach (var kvp in _handlerCache)
            {
                if (_handlerCache.TryRemove(kvp.Key, out var entry))
                {
                    entry.MarkForDisposal();
                }
            }
        }

        /// <summary>
        /// Represents a cached HTTP handler entry with metadata for lifetime management and disposal.
        /// </summary>
        private sealed class HandlerEntry
        {
            bool _disposed;
            // Clients reach the shared handler through this wrapper, so once every client built on
            // the entry is collected the wrapper is collected too.
            public HttpMessageHandler Handler { get; }
            private readonly HttpMessageHandler _sharedHandler;
            public DateTime CreatedAt { get; } = DateTime.UtcNow;

            public HandlerEntry(HttpMessageHandler handler)
            {
                _sharedHandler = handler;
                Handler = new TrackedHandler(handler);
            }

            public bool IsExpired(TimeSpan lifetime)
            {
                return DateTime.UtcNow - CreatedAt > lifetime;
            }

            public void MarkForDisposal()
            {
                // The flag makes repeated calls a no-op, because the timer, AddOrUpdate and
                // Dispose can each mark the same entry. The check is not synchronized.
                if (!_disposed)
                {
                    _disposed = true;
                    // Disposal waits until no HttpClient built on this entry is left, checked every
                    // ten seconds, so a client still in use never meets a disposed handler.
                    _ = DisposeWhenUnusedAsync(new WeakReference(Handler), _sharedHandler);
                }
            }

            private static async Task DisposeWhenUnusedAsync(WeakReference clients, HttpMessageHandler sharedHandler)
            {
                do await Task.Delay(TimeSpan.FromSeconds(10)); while (clients.IsAlive);
                sharedHandler.Dispose();
            }

            private sealed class TrackedHandler(HttpMessageHandler inner) : DelegatingHandler(inner);
        }
    }
}
