using Telvonex.FDMS.Contracts.Configuration;
using Telvonex.FDMS.Contracts.Validation;
using System.Security.Cryptography.X509Certificates;

namespace Telvonex.FDMS.Contracts.Builders;

/// <summary>
/// Fluent configuration surface for the FDMS SDK.
///
/// This is intentionally the ONLY public starting point for SDK configuration.
/// Consumers should not depend on <see cref="FdmsSdkOptions"/> directly — it is the internal
/// configuration record and does not enforce mode/baseUrl consistency at compile time.
///
/// Example:
/// <code>
/// builder.Services.AddFdmsSdk(fdms => fdms
///     .ForProduction()
///     .WithDevice(modelName: "FREPOS", versionNo: "1.0"));
/// </code>
/// </summary>
public interface IFdmsSdkBuilder
{
    /// <summary>
    /// Targets the FDMS test environment.
    ///
    /// Do not choose a test or production endpoint as a global default. Each HTTP client
    /// is bound to the URL you select here when the container is built, so every SDK
    /// client follows this value consistently.
    ///
    /// URLs used:
    /// <ul>
    ///   <li>Test:        https://fdmsapitest.zimra.co.zw/Api/v1/</li>
    /// </ul>
    /// </summary>
    IFdmsSdkBuilder ForTest();

    /// <summary>
    /// Targets the FDMS production environment.
    ///
    /// Do not choose a test or production endpoint as a global default. Each HTTP client
    /// is bound to the URL you select here when the container is built, so every SDK
    /// client follows this value consistently.
    /// </summary>
    IFdmsSdkBuilder ForProduction();

    /// <summary>
    /// Configures an exact FDMS API base URL (overrides environment defaults).
    ///
    /// Resolution order when building the service container:
    /// <para>
    /// 1. A non-empty value passed here<br/>
    /// 2. <c>TestBaseUrl</c> / <c>ProductionBaseUrl</c> from configuration (appsettings, user secrets, or environment variables)<br/>
    /// 3. Built-in FDMS defaults for the selected environment mode (e.g. ForTest / ForProduction)
    /// </para>
    ///
    /// Legacy flat keys under <c>FdmsSdk</c> (<c>TestBaseUrl</c>, <c>ProductionBaseUrl</c>, <c>DefaultEnvironment</c>)
    /// are merged first; a value under <c>FdmsSdk:Options</c> overrides them for the same
    /// property name so bound URLs always refresh from configuration.
    /// <para>
    /// For example you can use WithBaseUrl to set a custom base URL for either ForTest or ForProduction; the SDK will then use this value instead of the default for that environment mode when building the HTTP client and performing requests.
    /// </para>
    /// </summary>
    IFdmsSdkBuilder WithBaseUrl(string baseUrl);

    /// <summary>
    /// Sets the model name and software version forwarded with device HTTP calls
    /// (verifytaxpayerinformation, registerdevice). These values uniquely identify the
    /// integrated application and must match what was registered with ZIMRA.
    /// </summary>
    IFdmsSdkBuilder WithDevice(string modelName, string versionNo);

    /// <summary>
    /// Uses a certificate for all devices by default.
    /// For SaaS hosts with many devices, prefer <see cref="WithCertificateProvider"/>.
    /// </summary>
    IFdmsSdkBuilder WithCertificate(X509Certificate2 certificate);

    /// <summary>
    /// Loads a PKCS#12 (.pfx) file and uses it for every device.
    /// Private key material is loaded once and cached by the SDK composition root.
    /// </summary>
    IFdmsSdkBuilder WithCertificateFromFile(string pfxPath, string password);

    /// <summary>
    /// Uses a certificate from the Windows certificate store (by thumbprint).
    /// The store is resolved once per process and cached for all devices.
    /// </summary>
    IFdmsSdkBuilder WithCertificateFromStore(string thumbprint, StoreName storeName = StoreName.My, StoreLocation storeLocation = StoreLocation.CurrentUser);

    /// <summary>
    /// Registers a delegate that returns the client certificate for a given device ID.
    /// Invoked once per HTTP request; avoid expensive key operations.
    /// Never invoked for server certificate retrieval requests.
    /// </summary>
    IFdmsSdkBuilder WithCertificateProvider(Func<int, X509Certificate2> certificateProvider);

    /// <summary>
    /// Sets the timeout applied to FDMS HTTP calls.
    /// </summary>
    IFdmsSdkBuilder WithTimeout(TimeSpan timeout);

    /// <summary>Backward-compatible shortcut for retry count. Prefer <see cref="WithRetryPolicy"/>.</summary>
    IFdmsSdkBuilder WithRetryAttempts(int retryAttempts);

    /// <summary>
    /// Configures retry behavior, backoff jitter, and trace-style logging.
    /// </summary>
    IFdmsSdkBuilder WithRetryPolicy(Action<RetryOptions> configure);

    /// <summary>
    /// Configures circuit breaker behavior for FDMS HTTP calls.
    /// </summary>
    IFdmsSdkBuilder WithCircuitBreaker(Action<CircuitBreakerOptions> configure);

    /// <summary>
    /// Configures static data (tax tables, device config, server cert) caching in the local database.
    /// Caching is explicit here, not silently automatic.
    /// </summary>
    IFdmsSdkBuilder WithCaching(Action<CacheOptions> configure);

    /// <summary>Bundles retry, circuit breaker, and caching configuration in one call.</summary>
    IFdmsSdkBuilder WithResilience(Action<ResilienceOptions> configure);

    /// <summary>
    /// Optional certificate lifecycle callbacks (logging, metrics). The SDK never writes
    /// through to your UI or database implicitly.
    /// </summary>
    IFdmsSdkBuilder WithCertificateOptions(Action<CertificateOptions> configure);

    /// <summary>
    /// Enables the offline receipt queue with fiscal day rollover detection.
    /// Receipts queued while offline are tagged to the fiscal day they were created in.
    /// After a new fiscal day is opened, queued receipts targeting the old day are
    /// automatically rejected (fiscalised but not submitted) per ZIMRA rules.
    /// </summary>
    IFdmsSdkBuilder WithOfflineQueue(Action<OfflineQueueOptions>? configure = null);

    /// <summary>
    /// Opt in to fixed standard HS codes for every line on VAT receipts (prescribed codes).
    /// When set, builder-assigned HS codes are replaced.
    /// </summary>
    IFdmsSdkBuilder WithDefaultHsCodesForVatPayers();

    /// <summary>
    /// Opt in to defaulting unknown tax rates (e.g. caller sent 15.5% instead of FDMS 15%)
    /// to the receipt's tax-inclusive mode instead of failing validation. Bounded to a
    /// small tolerance — genuinely unknown rates still fail. Off by default so callers
    /// must supply correct rates.
    /// </summary>
    IFdmsSdkBuilder WithLenientTaxRateFallback();

    /// <summary>
    /// Register a caller-supplied <see cref="IReceiptValidationRule"/> to run in
    /// the receipt preflight validator (after the built-in rules). The rule must be resolvable
    /// from DI (its dependencies are injected). Use one configuration point:
    /// <c>.AddValidationRule&lt;MyRule&gt;()</c>, or pass an instance:
    /// <c>.AddValidationRule(new MyRule())</c>.
    /// </summary>
    IFdmsSdkBuilder AddValidationRule<TRule>() where TRule : class, IReceiptValidationRule;

    /// <summary>Register a caller-supplied <see cref="IReceiptValidationRule"/> instance to run after built-in rules.</summary>
    IFdmsSdkBuilder AddValidationRule(IReceiptValidationRule rule);

    /// <summary>
    /// Configures where the SDK stores its durable local SQLite database (fiscal fact,
    /// counters, fiscal day, receipt log, offline queue, file batches, outbox).
    /// </summary>
    IFdmsSdkBuilder WithStorage(string path, string fileName = "fdms.db");

    /// <summary>
    /// Lets the storage location be chosen through a nested builder instead of a path and file
    /// name.
    /// </summary>
    IFdmsSdkBuilder WithStorage(Action<IStorageBuilder> configure);

    /// <summary>
    /// Swaps the built-in state store for a caller type registered in DI; the type must implement
    /// IFdmsStateStore.
    /// </summary>
    IFdmsSdkBuilder WithStorage<T>() where T : class, Telvonex.FDMS.Contracts.Abstractions.IFdmsStateStore;
}
