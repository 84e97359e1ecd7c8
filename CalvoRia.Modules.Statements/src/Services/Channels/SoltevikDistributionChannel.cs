using System.Text.Json;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;
using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.SharedKernel.Utilities;
using ErrorOr;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Statements.Services.Channels;

/// <summary>
/// Main channel: turns one statement into a Soltevik bill and submits it. Outages, disabled
/// capabilities and rate limits come back as deferrals so statements stay queued; only build or
/// submit errors fail the step.
/// </summary>
public class SoltevikDistributionChannel : IDistributionChannel
{
    private readonly ISoltevikService _soltevikService;
    private readonly ITenantConfigRepository _tenantConfigRepository;
    private readonly IConfiguration _configuration;
    private readonly ISoltevikBulkSubmissionContext _bulkContext;
    private readonly ISoltevikBillPolicyProvider _billPolicyProvider;
    private readonly ISoltevikCapabilities _capabilities;
    private readonly ILogger<SoltevikDistributionChannel> _logger;

    // Capabilities that gate an actual bill submission. All of them must be LIVE
    // before the channel submits anything to Soltevik.
    public static readonly string[] RequiredCapabilities = { "bills", "statements" };

    /// <summary>
    /// Returns the first capability in <see cref="RequiredCapabilities"/> the registry says is not
    /// LIVE, or <c>null</c> when the channel is fully enabled.
    /// </summary>
    public static string? FirstWithheldCapability(ISoltevikCapabilities capabilities)
        => Array.Find(RequiredCapabilities, c => !capabilities.IsLive(c));

    /// <summary>
    /// One-shot flags so a run over many statements logs each deferral cause once, not per
    /// statement. They are per instance, so the log repeats only when a new instance is created.
    /// </summary>
    private bool _capabilityWarningLogged;
    private bool _unreachableWarningLogged;

    public SoltevikDistributionChannel(
        ISoltevikService soltevikService,
        ITenantConfigRepository tenantConfigRepository,
        IConfiguration configuration,
        ISoltevikBulkSubmissionContext bulkContext,
        ISoltevikBillPolicyProvider billPolicyProvider,
        ISoltevikCapabilities capabilities,
        ILogger<SoltevikDistributionChannel> logger)
    {
        _soltevikService = soltevikService;
        _tenantConfigRepository = tenantConfigRepository;
        _configuration = configuration;
        _bulkContext = bulkContext;
        _billPolicyProvider = billPolicyProvider;
        _capabilities = capabilities;
        _logger = logger;
    }

    public DistributionChannel ChannelType => DistributionChannel.Soltevik;

    public async Task<ErrorOr<ChannelDistributionResult>> DistributeAsync(
        StatementDistributionRequest request,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Checked before any config or policy lookup, so a disabled capability defers without
            // touching Soltevik at all.
            var withheldCapability = FirstWithheldCapability(_capabilities);
            if (withheldCapability is not null)
            {
                // Defer, not fail: the statements stay queued until the capability is enabled.
                var reason = $"Submitting statements to Soltevik is not enabled for this engine " +
                             $"(capability '{withheldCapability}').";

                if (!_capabilityWarningLogged)
                {
                    _capabilityWarningLogged = true;
                    _logger.LogWarning(
                        "{Reason} Deferring Soltevik distribution; statements stay queued until it is enabled.",
                        reason);
                }

                return new ChannelDistributionResult(
                    IsSuccess: false,
                    ErrorMessage: null,
                    ReferenceId: null,
                    DeferReason: reason,
                    Deferred: true,
                    Deferral: DeferralKind.Policy);
            }

            // Get shortcode from tenant config cache or fallback to configuration
            var shortCode = _tenantConfigRepository.GetCachedShortCode()
                ?? _configuration[SoltevikConfigurationKeys.GetFullKey("ServiceProviderShortCode")];

            // Whitespace counts as missing. Without a shortcode no bill number can be generated,
            // so this fails instead of deferring.
            if (string.IsNullOrWhiteSpace(shortCode))
            {
                _logger.LogError("ServiceProviderShortCode is not configured. Cannot generate bill number.");
                return new ChannelDistributionResult(
                    IsSuccess: false,
                    ErrorMessage: "ServiceProviderShortCode is not configured.");
            }

            var policy = await _billPolicyProvider.GetAsync(cancellationToken);
            // Build decides skip, error or built. Missing currency is checked before the balance,
            // so a non-positive statement with no currency reports an error, not a skip.
            var build = SoltevikBillBuilder.Build(request, shortCode, policy);

            switch (build.Status)
            {
                // A skip is neither error nor deferral, so the statement is not retried as a
                // failure.
                case SoltevikBillBuildStatus.SkippedNonPositive:
                    _logger.LogInformation(
                        "Skipping bill for account {AccountNumber}: {Reason}",
                        request.AccountNumber, build.Message);
                    return new ChannelDistributionResult(
                        IsSuccess: false,
                        ErrorMessage: null,
                        ReferenceId: null,
                        Skipped: true,
                        SkipReason: build.Message);

                case SoltevikBillBuildStatus.Error:
                    // Fail this step with the build message.
                    _logger.LogError(
                        "Failed to build Soltevik bill for account {AccountNumber}: {Error}",
                        request.AccountNumber, build.Message);
                    return new ChannelDistributionResult(
                        IsSuccess: false,
                        ErrorMessage: $"Bill build failed: {build.Message}");

                default:
                    var billNumber = build.BillNumber!;
                    var bill = build.Bill!;

                    // In a bulk run the bill may already have been submitted ahead of time;
                    // reusing its stored result avoids submitting the same bill number twice.
                    if (_bulkContext.IsActive &&
                        _bulkContext.TryGetResult(billNumber, out var cached))
                    {
                        _logger.LogDebug(
                            "Using bulk pre-submit result for bill {BillNumber} (account {AccountNumber})",
                            billNumber, request.AccountNumber);
                        return cached;
                    }

                    _logger.LogInformation(
                        "Submitting bill {BillNumber} for account {AccountNumber} to Soltevik",
                        billNumber, request.AccountNumber);

                    // May throw the unreachable or rate-limited exceptions handled below. Other
                    // failures come back as errors.
                    var result = await _soltevikService.SubmitBillAsync(bill, cancellationToken);

                    if (result.IsError)
                    {
                        // All error descriptions are joined into one message, for example "a, b".
                        var error = string.Join(", ", result.Errors.Select(e => e.Description));
                        _logger.LogError(
                            "Failed to submit bill to Soltevik: {Error}", error);

                        return new ChannelDistributionResult(
                            IsSuccess: false,
                            ErrorMessage: error);
                    }

                    _logger.LogInformation(
                        "Successfully submitted bill {BillNumber} to Soltevik for account {AccountNumber}",
                        billNumber, request.AccountNumber);

                    return new ChannelDistributionResult(
                        IsSuccess: true,
                        ReferenceId: billNumber)
                    {
                        Metadata = new Dictionary<string, object>
                        {
                            ["BillNumber"] = billNumber,
                            ["AccountNumber"] = request.AccountNumber
                        }
                    };
            }
        }
        catch (SoltevikUnreachableException ex)
        {
            // Soltevik is the destination, not the work. The bill cannot be submitted
            // right now, so the statement is deferred rather than failed and stays
            // queued for the next run.
            if (!_unreachableWarningLogged)
            {
                // Set before logging so later statements in the same outage stay quiet.
                _unreachableWarningLogged = true;
                _logger.LogWarning(
                    "Soltevik is unreachable ({Cause}); deferring the remaining statements. " +
                    "They stay queued and will go out on the next run.", ex.Cause);
            }

            return new ChannelDistributionResult(
                IsSuccess: false,
                ErrorMessage: null,
                Deferred: true,
                DeferReason: ex.Message,
                Deferral: DeferralKind.Unreachable);
        }
        catch (SoltevikRateLimitedException ex)
        {
            // A pacing event, not Soltevik unreachable and not a bill failure: defer the
            // workflow and pass the retry-after hint on.
            _logger.LogWarning(
                "Soltevik rate-limited account {AccountNumber} (retry-after {RetryAfter}); deferring workflow",
                request.AccountNumber, ex.RetryAfter?.ToString() ?? "unspecified");

            // No DeferralKind is set here, unlike outage and capability deferrals. RetryAfter
            // carries the pacing hint instead.
            return new ChannelDistributionResult(
                IsSuccess: false,
                ErrorMessage: null,
                Deferred: true,
                DeferReason: ex.Message,
                RetryAfter: ex.RetryAfter);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Anything unexpected fails only this statement, with the exception message as the
            // error.
            _logger.LogError(ex, "Exception during Soltevik distribution for account {AccountNumber}", 
                request.AccountNumber);

            return new ChannelDistributionResult(
                IsSuccess: false,
                ErrorMessage: ex.Message);
        }
    }

    public Task<bool> IsApplicableAsync(string accountNumber, CancellationToken cancellationToken = default)
    {
        // Soltevik applies to every account, so each statement reaches DistributeAsync and is
        // filtered there.
        return Task.FromResult(true);
    }

    public Task<ChannelPayloadPreview> BuildPayloadPreviewAsync(
        StatementDistributionRequest request,
        CancellationToken cancellationToken = default)
    {
        // Same shortcode lookup as the submit path: tenant config cache first,
        // then configuration.
        var shortCode = _tenantConfigRepository.GetCachedShortCode()
            ?? _configuration[SoltevikConfigurationKeys.GetFullKey("ServiceProviderShortCode")];

        // The preview never throws on a missing shortcode or a bad bill number; placeholders show
        // the operator what would go wrong.
        string billNumber;
        if (!string.IsNullOrWhiteSpace(shortCode))
        {
            var generated = BillNumberGenerator.Generate(
                shortCode, request.AccountNumber, request.PeriodYear, request.PeriodMonth);
            billNumber = generated.IsError ? $"{shortCode}(invalid)" : generated.Value;
        }
        else
        {
            billNumber = "(shortcode not configured)";
        }

        // Currency is never defaulted. A statement with no currency cannot become
        // a bill, and the preview must say that rather than inventing "USD".
        var currency = string.IsNullOrWhiteSpace(request.CurrencyCode)
            ? "(missing — bill will be refused)"
            : request.CurrencyCode;

        var formData = new Dictionary<string, string>
        {
            ["Bill Number"] = billNumber,
            ["Amount"] = $"{request.OutstandingBalance:F2}",
            ["Currency"] = currency,
            ["Due Date"] = request.DueDate?.ToString("yyyy-MM-dd") ?? "N/A",
            ["Account"] = request.AccountNumber,
            ["Period"] = $"{request.PeriodYear}-{request.PeriodMonth:D2}"
        };

        // Mirrors the fields the builder puts into BillData. The suffix is shown as year plus
        // two-digit month, for example 202403, not sliced from the bill number.
        var body = JsonSerializer.Serialize(new
        {
            billNumber,
            amount = request.OutstandingBalance,
            currency,
            dueDate = request.DueDate,
            accountNo = request.AccountNumber,
            shortCode,
            name = request.CustomerName,
            accountSuffix = $"{request.PeriodYear}{request.PeriodMonth:D2}"
        }, new JsonSerializerOptions { WriteIndented = true });

        return Task.FromResult(new ChannelPayloadPreview(formData, body));
    }
}
