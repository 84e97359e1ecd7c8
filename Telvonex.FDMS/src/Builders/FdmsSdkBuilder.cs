using System.Security.Cryptography.X509Certificates;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Configuration;
using Telvonex.FDMS.Contracts.Validation;
using Telvonex.FDMS.Storage;
using Microsoft.Extensions.DependencyInjection;

namespace Telvonex.FDMS.Builders;

/// <summary>
/// Builder implementation for FDMS SDK configuration
/// </summary>
internal sealed class FdmsSdkBuilder : IFdmsSdkBuilder
{
    /// <summary>
    /// ZIMRA FDMS test environment base URL.
    /// </summary>
    internal const string TestBaseUrl = "https://fdmsapitest.zimra.co.zw";

    /// <summary>
    /// ZIMRA FDMS production environment base URL.
    /// </summary>
    internal const string ProductionBaseUrl = "https://fdmsapi.zimra.co.zw";

    /// <summary>
    /// Gets the storage provider, or null if not configured.
    /// Set via one of the <c>WithStorage</c> overloads.
    /// </summary>
    internal IStorageProvider? StorageProvider { get; private set; }

    /// <summary>
    /// Gets the CLR type of the custom <see cref="IFdmsStateStore"/> implementation,
    /// or <c>null</c> if the SDK manages storage internally.
    /// </summary>
    internal Type? CustomStateStoreType { get; private set; }

    /// <summary>
    /// Gets the device model name, or null if not configured
    /// </summary>
    internal string? DeviceModelName { get; private set; }

    /// <summary>
    /// Gets the device model version, or null if not configured
    /// </summary>
    internal string? DeviceModelVersionNo { get; private set; }

    /// <summary>
    /// Base URL of the FDMS API. Set by <see cref="ForTest"/>, <see cref="ForProduction"/>, or <see cref="WithBaseUrl"/>.
    /// Defaults to the test environment.
    /// </summary>
    internal string BaseUrl { get; private set; } = TestBaseUrl;

    /// <summary>
    /// Gets the signing certificate as a concrete certificate, or null when <see cref="CertificateProvider"/> is used instead.
    /// </summary>
    internal X509Certificate2? Certificate { get; private set; }

    /// <summary>
    /// Gets the certificate resolver used for key-rotation scenarios, or null when a direct certificate is used.
    /// </summary>
    internal Func<int, X509Certificate2>? CertificateProvider { get; private set; }

    /// <summary>
    /// Gets the HTTP timeout
    /// </summary>
    internal TimeSpan Timeout { get; private set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Gets the number of retry attempts
    /// </summary>
    internal int RetryAttempts { get; private set; } = 3;

    /// <summary>
    /// Gets the retry policy options
    /// </summary>
    internal RetryOptions RetryOptions { get; private set; } = new RetryOptions();

    /// <summary>
    /// Gets the circuit breaker options
    /// </summary>
    internal CircuitBreakerOptions CircuitBreakerOptions { get; private set; } = new CircuitBreakerOptions();

    /// <summary>
    /// Gets the caching options
    /// </summary>
    internal CacheOptions CacheOptions { get; private set; } = new CacheOptions();

    /// <summary>
    /// Gets the resilience options
    /// </summary>
    internal ResilienceOptions ResilienceOptions { get; private set; } = new ResilienceOptions();

    /// <summary>
    /// Gets the certificate options
    /// </summary>
    internal CertificateOptions CertificateOptions { get; private set; } = new CertificateOptions();

    /// <summary>
    /// Gets the offline queue options. Null when the offline queue is not enabled.
    /// </summary>
    internal OfflineQueueOptions? OfflineQueueOptions { get; private set; }

    /// <summary>
    /// True when the host has opted into offline fiscalisation via <see cref="WithOfflineQueue"/>.
    /// </summary>
    internal bool IsOfflineQueueEnabled => OfflineQueueOptions is not null;

    /// <summary>
    /// Service registrations for any <see cref="IReceiptValidationRule"/> registered by type
    /// with the SDK builder. Replayed at service registration time.
    /// </summary>
    internal List<Action<IServiceCollection>> ValidationRuleRegistrations { get; } = new();

    /// <summary>
    /// Pre-built <see cref="IReceiptValidationRule"/> instances passed via
    /// <see cref="AddValidationRule(IReceiptValidationRule)"/>.
    /// </summary>
    internal List<IReceiptValidationRule> ValidationRuleInstances { get; } = new();

    /// <summary>
    /// True when a storage provider was configured via one of the <c>WithStorage</c> overloads.
    /// </summary>
    internal bool UsesStorageProvider => StorageProvider is not null;

    /// <summary>
    /// True when the consumer registered a custom <see cref="IFdmsStateStore"/>
    /// via <see cref="WithStorage{T}"/>.
    /// </summary>
    internal bool UsesCustomStateStore => CustomStateStoreType is not null;

    /// <inheritdoc />
    public IFdmsSdkBuilder ForTest()
    {
        // Environment setters overwrite one another, so the last of ForTest, ForProduction or
        // WithBaseUrl called decides the URL.
        BaseUrl = TestBaseUrl;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder ForProduction()
    {
        BaseUrl = ProductionBaseUrl;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithBaseUrl(string baseUrl)
    {
        // The URL is stored as given, with no format check.
        BaseUrl = baseUrl;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithDevice(string modelName, string versionNo)
    {
        DeviceModelName = modelName;
        DeviceModelVersionNo = versionNo;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithCertificate(X509Certificate2 certificate)
    {
        // A direct certificate and a provider are mutually exclusive; setting one clears the
        // other, so the last call wins.
        Certificate = certificate;
        CertificateProvider = null;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithCertificateFromFile(string pfxPath, string password)
    {
        // The file is loaded right away, so a wrong path or password throws here rather than at
        // first use.
        Certificate = X509CertificateLoader.LoadPkcs12FromFile(
            pfxPath, password, X509KeyStorageFlags.DefaultKeySet);
        CertificateProvider = null;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithCertificateFromStore(
        string thumbprint,
        StoreName storeName = StoreName.My,
        StoreLocation storeLocation = StoreLocation.CurrentUser)
    {
        using var store = new X509Store(storeName, storeLocation);
        // The store is opened read-only and disposed at method exit; the found certificate is kept
        // after that.
        store.Open(OpenFlags.ReadOnly);

        // validOnly false also matches expired or untrusted certificates, so a match is not proof
        // the certificate is usable.
        var collection = store.Certificates.Find(
            X509FindType.FindByThumbprint,
            thumbprint,
            validOnly: false);

        if (collection.Count == 0)
        {
            throw new InvalidOperationException(
                $"Certificate with thumbprint '{thumbprint}' not found in {storeLocation}/{storeName}.");
        }

        // When several certificates match, the first is taken.
        Certificate = collection[0];
        CertificateProvider = null;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithCertificateProvider(Func<int, X509Certificate2> certificateProvider)
    {
        // The provider takes an int and returns the certificate for it, letting the certificate
        // change without rebuilding the SDK.
        CertificateProvider = certificateProvider;
        Certificate = null;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithTimeout(TimeSpan timeout)
    {
        Timeout = timeout;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithRetryAttempts(int retryAttempts)
    {
        // Zero is allowed and means no retries.
        if (retryAttempts < 0)
        {
            throw new ArgumentException("Retry attempts cannot be negative.", nameof(retryAttempts));
        }

        RetryAttempts = retryAttempts;
        // The count is mirrored into RetryOptions so both values stay in step.
        RetryOptions.MaxRetryAttempts = retryAttempts;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithRetryPolicy(Action<RetryOptions> configure)
    {
        // A fresh RetryOptions replaces the old one, so an earlier WithRetryAttempts value is lost
        // unless set again here; RetryAttempts is then taken from the new options.
        var retryOptions = new RetryOptions();
        configure(retryOptions);
        RetryOptions = retryOptions;
        RetryAttempts = retryOptions.MaxRetryAttempts;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithCircuitBreaker(Action<CircuitBreakerOptions> configure)
    {
        // Options start from defaults on each call rather than building on earlier settings.
        var circuitBreakerOptions = new CircuitBreakerOptions();
        configure(circuitBreakerOptions);
        CircuitBreakerOptions = circuitBreakerOptions;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithCaching(Action<CacheOptions> configure)
    {
        var cacheOptions = new CacheOptions();
        configure(cacheOptions);
        CacheOptions = cacheOptions;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithResilience(Action<ResilienceOptions> configure)
    {
        // Unlike retry, breaker and cache, these options are edited in place, so repeated calls
        // add up.
        configure(ResilienceOptions);
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithCertificateOptions(Action<CertificateOptions> configure)
    {
        configure(CertificateOptions);
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithOfflineQueue(Action<OfflineQueueOptions>? configure = null)
    {
        // Calling with no delegate still turns the queue on with default options.
        var options = new OfflineQueueOptions();
        configure?.Invoke(options);
        OfflineQueueOptions = options;
        return this;
    }

    internal bool FillDefaultHsCodesForVatPayers { get; private set; }

    internal bool LenientTaxRateFallback { get; private set; }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithDefaultHsCodesForVatPayers()
    {
        // These flags can only be turned on; nothing in the builder turns them off again.
        FillDefaultHsCodesForVatPayers = true;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithLenientTaxRateFallback()
    {
        LenientTaxRateFallback = true;
        return this;
    }

    /// <summary>
    /// Validates the builder configuration
    /// </summary>
    internal void Validate()
    {
        // Either a storage provider or a custom state store must be set; the WithStorage overloads
        // keep just one of them.
        if (StorageProvider is null &&  CustomStateStoreType is null)
        {
            throw new InvalidOperationException(
                "Storage configuration is required. Use WithStorage() to configure.");
        }

        // Whitespace-only model names and versions are rejected, as well as null.
        if (string.IsNullOrWhiteSpace(DeviceModelName))
        {
            throw new InvalidOperationException(
                "Device model name is required. Use WithDevice() to configure.");
        }

        if (string.IsNullOrWhiteSpace(DeviceModelVersionNo))
        {
            throw new InvalidOperationException(
                "Device model version is required. Use WithDevice() to configure.");
        }
    }

    /// <summary>
    /// Registers a consumer-supplied <see cref="IReceiptValidationRule"/> as a singleton service.
    /// </summary>
    public IFdmsSdkBuilder AddValidationRule<TRule>() where TRule : class, IReceiptValidationRule
    {
        // The registration is deferred and replayed later against the service collection; the rule
        // is added as one more singleton IReceiptValidationRule.
        ValidationRuleRegistrations.Add(services => services.AddSingleton<IReceiptValidationRule, TRule>());
        return this;
    }

    /// <summary>
    /// Appends a pre-built <see cref="IReceiptValidationRule"/> instance to the pipeline.
    /// Use this overload when the rule has already been constructed with its dependencies.
    /// </summary>
    public IFdmsSdkBuilder AddValidationRule(IReceiptValidationRule rule)
    {
        ValidationRuleInstances.Add(rule);
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithStorage(
        string path,
        string fileName = "fdms.db")
    {
        // Null arguments throw before any provider is created, leaving the earlier storage setting
        // untouched.
        StorageProvider = new SqliteStorageProvider(
            path ?? throw new ArgumentNullException(nameof(path)),
            fileName ?? throw new ArgumentNullException(nameof(fileName)));
        CustomStateStoreType = null;
        return this;
    }

    /// <inheritdoc />
    public IFdmsSdkBuilder WithStorage(
        Action<IStorageBuilder> configure)
    {
        var builder = new StorageBuilder();
        configure(builder);
        // A configure delegate that picks no provider throws here instead of failing later in
        // Validate.
        StorageProvider = builder.Provider
            ?? throw new InvalidOperationException(
                "No storage provider was selected. Call UseSqlite(), UseNpgsql(), or UseSqlServer() on the storage builder.");
        CustomStateStoreType = null;
        return this;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Only the type is recorded here; the instance is resolved later.
    /// </remarks>
    public IFdmsSdkBuilder WithStorage<T>() where T : class, IFdmsStateStore
    {
        // Only the type is kept; any earlier storage provider is cleared.
        CustomStateStoreType = typeof(T);
        StorageProvider = null;
        return this;
    }
}
