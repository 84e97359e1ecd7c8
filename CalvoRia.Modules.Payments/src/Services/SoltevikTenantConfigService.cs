/*
 * Fetches the tenant configuration through a named HTTP client and maps the JSON response onto a
 * TenantConfig, using empty or false defaults for absent parts. It then upserts the result through
 * the repository and passes its short code to BillerObservabilityIdentity. The steps run in
 * sequence, so a failure at any step stops the later ones and lands in one of the two catch
 * blocks.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalvoRia.Modules.Payments.Infrastructure.Soltevik;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Persistence;
using Telvonex.Observability;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Services;

/// <summary>
/// Loads the tenant setup from Soltevik and upserts it locally; failures are logged, never thrown to
/// the caller.
/// </summary>
public class SoltevikTenantConfigService(
    IHttpClientFactory httpClientFactory,
    ITenantConfigRepository tenantConfigRepository,
    IConfiguration configuration,
    ILogger<SoltevikTenantConfigService> logger)
{
    public async Task FetchAndStoreAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var httpClient = httpClientFactory.CreateClient("SoltevikApi");

            logger.LogInformation("Fetching tenant configuration from Soltevik API");

            var response = await httpClient.GetAsync("api/app/tenant-config", cancellationToken);

            // A non-success status throws HttpRequestException carrying the status code, which the
            // first catch block logs.
            response.EnsureSuccessStatusCode();

            // A body that is the JSON literal null yields null here, while malformed JSON throws
            // and reaches the general catch.
            var data = await response.Content.ReadFromJsonAsync<SoltevikTenantConfigResponse>(cancellationToken);

            if (data is null)
            {
                logger.LogWarning("Soltevik tenant config response was null");
                return;
            }

            // Missing sections fall back to defaults: a response without Features stores all three
            // flags as false, and one without Capabilities stores an empty list.
            var config = new TenantConfig
            {
                TenantName = data.Tenant?.Name ?? string.Empty,
                TenantType = data.Tenant?.Type ?? string.Empty,
                TenantStatus = data.Tenant?.Status ?? string.Empty,
                EntityId = data.Entity?.Id ?? Guid.Empty,
                EntityName = data.Entity?.Name ?? string.Empty,
                EntityNumber = data.Entity?.Number ?? string.Empty,
                ShortCode = data.Entity?.ShortCode ?? string.Empty,
                Address = data.Entity?.Address ?? string.Empty,
                Email = data.Entity?.Email ?? string.Empty,
                PhoneNumber = data.Entity?.PhoneNumber ?? string.Empty,
                ECommerce = data.Features?.ECommerce ?? false,
                Payroll = data.Features?.Payroll ?? false,
                PaymentsInstruction = data.Features?.PaymentsInstruction ?? false,
                Capabilities = data.Capabilities?
                    .Select(c => new TenantPaymentCapability
                    {
                        PaymentType = c.PaymentType,
                        Currency = c.Currency ?? string.Empty
                    })
                    .ToList() ?? [],
                FetchedAt = DateTimeOffset.UtcNow
            };

            await tenantConfigRepository.UpsertAsync(config, cancellationToken);

            logger.LogInformation(
                "Tenant configuration stored successfully. Tenant: {TenantName}, ShortCode: {ShortCode}",
                config.TenantName,
                config.ShortCode);

            // Runs only after the upsert has completed, so a repository failure skips it.
            BillerObservabilityIdentity.Offer(config.ShortCode, configuration, logger);
        }
        catch (HttpRequestException ex)
        {
            // StatusCode is null when no response was received, for example on a connection
            // failure.
            logger.LogError(
                ex,
                "Failed to fetch tenant configuration from Soltevik API. Status: {StatusCode}",
                ex.StatusCode);
        }
        catch (Exception ex)
        {
            // Also catches OperationCanceledException, so a cancelled call is logged as an error
            // and the method returns normally.
            logger.LogError(ex, "Unexpected error fetching tenant configuration");
        }
    }
}
