using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using ErrorOr;
using Microsoft.Extensions.Logging;
using Polly.CircuitBreaker;
using Polly.Timeout;

namespace CalvoRia.Modules.Payments.Infrastructure.Soltevik;

/// <summary>
/// The kernel's <see cref="ISoltevikService"/> over Soltevik's REST API (named client "SoltevikApi", token and logging
/// handlers in front). Status codes become errors: 401/403 Soltevik.Unauthorized, 404 Soltevik.NotFound,
/// 409 Soltevik.Conflict, 400/422 Soltevik.Rejected, others Soltevik.Failed; a transport failure or 5xx throws
/// <see cref="SoltevikUnreachableException"/>, 429 throws <see cref="SoltevikRateLimitedException"/>.
/// Routes: api/v1/payments…, api/v1/bills…, api/v1/accounts…, api/v1/rates, api/v1/settlements, api/v1/tax-invoices,
/// api/v1/cashup, api/v1/instances/{id}/sync/…; the stand-in in stubs/SoltevikPlatform serves the same.
/// </summary>
public sealed class SoltevikServiceAdapter(IHttpClientFactory httpClientFactory, ILogger<SoltevikServiceAdapter> logger) : ISoltevikService
{
    private static readonly JsonSerializerOptions Json = JsonSerializerOptions.Web;

    public Task<ErrorOr<IEnumerable<SoltevikPaymentDto>>> GetNewPaymentsAsync(Guid? afterId = null, CancellationToken cancellationToken = default)
        => GetListAsync<SoltevikPaymentDto>("api/v1/payments" + After(afterId), cancellationToken);

    public Task<ErrorOr<IEnumerable<SoltevikReversalDto>>> GetPaymentReversalsAsync(Guid? afterId = null, CancellationToken cancellationToken = default)
        => GetListAsync<SoltevikReversalDto>("api/v1/payments/reversals" + After(afterId), cancellationToken);

    public async Task<ErrorOr<Success>> UpdatePaymentFiscalizationAsync(FiscalizationUpdateDto fiscalizationDetails, Guid idempotencyKey, CancellationToken cancellationToken = default)
    {
        var result = await SendAsync(HttpMethod.Post, "api/v1/payments/fiscalization", fiscalizationDetails, cancellationToken,
            request => request.Headers.Add("Idempotency-Key", idempotencyKey.ToString()));
        return Remap(result, ErrorType.Conflict, "Soltevik.FiscalizationConflict");
    }

    public async Task<ErrorOr<IReadOnlyList<SoltevikProcessorSettlementDto>>> GetProcessorSettlementsAsync(Guid? afterId = null, CancellationToken cancellationToken = default)
    {
        var result = await GetListAsync<SoltevikProcessorSettlementApiDto>("api/v1/settlements" + After(afterId), cancellationToken);
        if (result.IsError)
            return result.Errors;
        return result.Value.Select(s => new SoltevikProcessorSettlementDto
        {
            Id = s.Id,
            PaymentProcessorId = s.PaymentProcessorId,
            PaymentProcessorName = s.PaymentProcessorName,
            PaymentProcessorCode = s.PaymentProcessorCode,
            SettlementDate = s.SettlementDate,
            ReconDate = s.ReconDate,
            TimeZone = s.TimeZone,
            TransferReference = s.TransferReference,
            CreditedAccountMasked = BankAccountMask.Mask(s.CreditedAccountNumber) ?? string.Empty,
            CreditedAccountRecognised = s.CreditedAccountRecognised,
            Currency = s.Currency,
            GrossAmount = s.GrossAmount,
            FeeAmount = s.FeeAmount,
            NetAmount = s.NetAmount,
            IsBalanced = s.IsBalanced,
            SubmittedAt = s.SubmittedAt,
            LineCount = s.Lines?.Count ?? 0
        }).ToList();
    }

    public async Task<ErrorOr<Success>> ReportErpPostingAsync(SoltevikErpPostingDto posting, CancellationToken cancellationToken = default)
        => Remap(await SendAsync(HttpMethod.Post, "api/v1/payments/erp-posting", posting, cancellationToken),
            ErrorType.NotFound, "Soltevik.ErpPostingUnsupported");

    public async Task<ErrorOr<Success>> ReportErpFailureAsync(SoltevikErpFailureDto failure, CancellationToken cancellationToken = default)
        => await SendAsync(HttpMethod.Post, "api/v1/payments/erp-failure", failure, cancellationToken);

    public async Task<ErrorOr<Success>> SubmitBillAsync(SoltevikBillSubmissionDto billData, CancellationToken cancellationToken = default)
        => await SendAsync(HttpMethod.Post, "api/v1/bills", ToApi(billData), cancellationToken);

    public Task<ErrorOr<SoltevikBulkBillResult>> SubmitBillsAsync(IReadOnlyList<SoltevikBillSubmissionDto> bills, CancellationToken cancellationToken = default)
    {
        var request = new SoltevikBulkBillApiRequest { Bills = bills.Select(ToApi).ToList() };
        // The same bills give the same key, so a retried chunk is recognised by Soltevik.
        request.IdempotencyKey = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request.Bills, Json)));
        return PostForAsync<SoltevikBulkBillResult>("api/v1/bills/bulk", request, cancellationToken);
    }

    public Task<ErrorOr<SoltevikAccountSyncResult>> SubmitAccountsAsync(IReadOnlyList<SoltevikAccountSubmissionDto> accounts, long syncGeneration, CancellationToken cancellationToken = default)
        => PostForAsync<SoltevikAccountSyncResult>("api/v1/accounts/bulk", new SoltevikBulkAccountApiRequest
        {
            SyncGeneration = syncGeneration,
            Accounts = accounts.Select(a => new SoltevikApiAccountDetails
            {
                AccountNumber = a.AccountNumber,
                Name = a.Name,
                Balance = a.Balance,
                Currency = a.Currency,
                CustomerReference = a.CustomerReference
            }).ToList()
        }, cancellationToken);

    public async Task<ErrorOr<Success>> FinalizeAccountSyncAsync(long syncGeneration, CancellationToken cancellationToken = default)
        => await SendAsync(HttpMethod.Post, "api/v1/accounts/finalize",
            new SoltevikFinalizeAccountSyncApiRequest { SyncGeneration = syncGeneration }, cancellationToken);

    public async Task<ErrorOr<int>> SubmitCurrencyRatesAsync(IReadOnlyList<SoltevikRateSubmissionDto> rates, CancellationToken cancellationToken = default)
    {
        var result = await PostForAsync<JsonElement>("api/v1/rates", new SoltevikBulkRateApiRequest
        {
            Rates = rates.Select(r => new SoltevikApiRateDetails
            {
                CurrencyCode = r.CurrencyCode,
                Rate = r.Rate,
                BaseCurrency = r.BaseCurrency,
                EffectiveDate = r.EffectiveDate
            }).ToList()
        }, cancellationToken);
        if (result.IsError)
            return result.Errors;
        return result.Value.TryGetProperty("staged", out var staged) && staged.TryGetInt32(out var count)
            ? count
            : Error.Unexpected("Soltevik.UnexpectedResponse", "The rate upload answer carried no staged count.");
    }

    public async Task<ErrorOr<Success>> SubmitTaxInvoiceAsync(SoltevikTaxInvoiceDto taxInvoice, CancellationToken cancellationToken = default)
        => await SendAsync(HttpMethod.Post, "api/v1/tax-invoices", taxInvoice, cancellationToken);

    public async Task<ErrorOr<Success>> CloseDayAsync(SoltevikReconciliationDto reconciliationData, CancellationToken cancellationToken = default)
        => await SendAsync(HttpMethod.Post, "api/v1/cashup", reconciliationData, cancellationToken);

    public async Task<ErrorOr<Success>> ReportSyncStatusAsync(SoltevikSyncStatusReport report, CancellationToken cancellationToken = default)
        => await SendAsync(HttpMethod.Post, $"api/v1/instances/{Uri.EscapeDataString(report.InstanceId)}/sync/status", new SoltevikSyncStatusApiRequest
        {
            InstanceId = report.InstanceId,
            MachineName = report.MachineName,
            Machine = report.Machine,
            ReportedAt = report.ReportedAt,
            StartedAt = report.StartedAt,
            StartupTime = report.StartupTime,
            Version = report.Version ?? string.Empty,
            AppVersion = report.AppVersion,
            BuildSha = report.BuildSha,
            Channel = report.Channel,
            OperatingSystem = report.OperatingSystem,
            ActiveErpProvider = report.ActiveErpProvider,
            UpdateAvailability = report.UpdateAvailability,
            UpdateStatus = report.UpdateStatus,
            LastUpdateAttemptAt = report.LastUpdateAttemptAt,
            LastUpdateFailure = report.LastUpdateFailure,
            OverallStatus = report.OverallStatus,
            Components = report.Components.Select(c => new SoltevikSyncComponentApiModel
            {
                Name = c.Name,
                Status = c.Status,
                Description = c.Description
            }).ToList(),
            ActiveJobCount = report.ActiveJobCount,
            WorkerCount = report.WorkerCount,
            MemoryUsageMB = report.MemoryUsageMB,
            IsProcessing = report.IsProcessing,
            SupportedCapabilities = report.SupportedCapabilities
        }, cancellationToken);

    public async Task<ErrorOr<IReadOnlyDictionary<string, bool>>> GetSyncCapabilitiesAsync(string instanceId, CancellationToken cancellationToken = default)
    {
        var result = await GetForAsync<Dictionary<string, bool>>($"api/v1/instances/{Uri.EscapeDataString(instanceId)}/sync/capabilities", cancellationToken);
        return result.IsError ? result.Errors : result.Value;
    }

    public async Task<ErrorOr<SyncUpdateManifest>> GetSyncUpdateManifestAsync(string instanceId, string currentVersion, string channel, CancellationToken cancellationToken = default)
    {
        var query = $"?currentVersion={Uri.EscapeDataString(currentVersion ?? string.Empty)}&channel={Uri.EscapeDataString(channel ?? string.Empty)}";
        var result = await GetForAsync<SyncUpdateManifestApiDto>($"api/v1/instances/{Uri.EscapeDataString(instanceId)}/sync/update-manifest{query}", cancellationToken);
        if (result.IsError)
            return result.Errors;
        var m = result.Value;
        return new SyncUpdateManifest
        {
            Channel = m.Channel,
            ApprovedVersion = m.ApprovedVersion,
            MinimumVersion = m.MinimumVersion,
            RollbackVersion = m.RollbackVersion,
            InstallerUrl = m.InstallerUrl,
            Sha256 = m.Sha256,
            UpdateAvailable = m.UpdateAvailable,
            UpdateRequired = m.UpdateRequired,
            RollbackRequired = m.RollbackRequired,
            Status = m.Status
        };
    }

    private static string After(Guid? afterId) => afterId.HasValue ? $"?after={afterId.Value}" : string.Empty;

    private static SoltevikApiBillDetails ToApi(SoltevikBillSubmissionDto bill) => new()
    {
        AccountNumber = bill.AccountNumber,
        Amount = bill.Amount,
        DueDate = bill.DueDate,
        Description = bill.Description,
        BillData = bill.BillData
    };

    /// <summary>Gives one status's error its own code, leaving the others as they are.</summary>
    private static ErrorOr<Success> Remap(ErrorOr<Success> result, ErrorType type, string code)
        => result.IsError && result.FirstError.Type == type
            ? Error.Custom((int)type, code, result.FirstError.Description)
            : result;

    private async Task<ErrorOr<IEnumerable<T>>> GetListAsync<T>(string path, CancellationToken cancellationToken)
    {
        var result = await GetForAsync<List<T>>(path, cancellationToken);
        return result.IsError ? result.Errors : result.Value;
    }

    private Task<ErrorOr<T>> GetForAsync<T>(string path, CancellationToken cancellationToken)
        => ReadAsync<T>(HttpMethod.Get, path, null, cancellationToken);

    private Task<ErrorOr<T>> PostForAsync<T>(string path, object body, CancellationToken cancellationToken)
        => ReadAsync<T>(HttpMethod.Post, path, body, cancellationToken);

    private async Task<ErrorOr<T>> ReadAsync<T>(HttpMethod method, string path, object? body, CancellationToken cancellationToken)
    {
        using var request = Build(method, path, body);
        var response = await SendCoreAsync(request, cancellationToken);
        if (response.IsError)
            return response.Errors;
        using var message = response.Value;
        try
        {
            var value = await message.Content.ReadFromJsonAsync<T>(Json, cancellationToken);
            return value is null
                ? Error.Unexpected("Soltevik.UnexpectedResponse", $"{method} {path} answered with an empty body.")
                : value;
        }
        catch (JsonException ex)
        {
            return Error.Unexpected("Soltevik.UnexpectedResponse", $"{method} {path} answered with an unreadable body: {ex.Message}");
        }
    }

    private async Task<ErrorOr<Success>> SendAsync(HttpMethod method, string path, object body, CancellationToken cancellationToken,
        Action<HttpRequestMessage>? configure = null)
    {
        using var request = Build(method, path, body);
        configure?.Invoke(request);
        var response = await SendCoreAsync(request, cancellationToken);
        if (response.IsError)
            return response.Errors;
        response.Value.Dispose();
        return Result.Success;
    }

    private static HttpRequestMessage Build(HttpMethod method, string path, object? body) => new(method, path)
    {
        Content = body is null ? null : JsonContent.Create(body, body.GetType(), options: Json)
    };

    private async Task<ErrorOr<HttpResponseMessage>> SendCoreAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var what = $"{request.Method} {request.RequestUri}";
        HttpResponseMessage response;
        try
        {
            response = await httpClientFactory.CreateClient("SoltevikApi").SendAsync(request, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or BrokenCircuitException or TimeoutRejectedException
                                   || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            throw new SoltevikUnreachableException($"Soltevik could not be reached for {what}: {ex.Message}", ex.GetType().Name, ex);
        }

        if (response.IsSuccessStatusCode)
            return response;

        using (response)
        {
            var detail = await response.Content.ReadAsStringAsync(cancellationToken);
            var message = $"{what} answered {(int)response.StatusCode}: {(string.IsNullOrWhiteSpace(detail) ? response.ReasonPhrase : detail)}";
            logger.LogWarning("Soltevik refused a call: {Message}", message);
            return response.StatusCode switch
            {
                HttpStatusCode.TooManyRequests => throw new SoltevikRateLimitedException(message, response.Headers.RetryAfter?.Delta),
                >= HttpStatusCode.InternalServerError => throw new SoltevikUnreachableException(message, $"HTTP {(int)response.StatusCode}"),
                HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden => Error.Unauthorized("Soltevik.Unauthorized", message),
                HttpStatusCode.NotFound => Error.NotFound("Soltevik.NotFound", message),
                HttpStatusCode.Conflict => Error.Conflict("Soltevik.Conflict", message),
                HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => Error.Validation("Soltevik.Rejected", message),
                _ => Error.Failure("Soltevik.Failed", message)
            };
        }
    }
}
