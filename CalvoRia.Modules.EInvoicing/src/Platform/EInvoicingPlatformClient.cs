/*
 * Wraps each call to the e-invoicing platform in one pipeline. A public method builds a request:
 * the activation-code login goes unauthorized, and every other call goes through Authorized, which
 * attaches a bearer token. SendAsync then sends it and turns the outcome into either a
 * deserialized value or an ErrorOr error. Url and Authorized read the options monitor's current
 * value on every call, so a changed base URL or token applies to the next request. Each request
 * message is created per call and disposed by the method that built it.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CalvoRia.Modules.EInvoicing.Configuration;
using ErrorOr;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.EInvoicing.Platform;

/// <summary>
/// Client for the e-invoicing platform: plain JSON over HTTPS, authorized with a
/// bearer token.
///
/// Every member returns <see cref="ErrorOr{T}"/> — transport failures and refusals
/// by the platform come back as an Error, not as an exception.
/// </summary>
public sealed class EInvoicingPlatformClient(
    HttpClient http,
    IOptionsMonitor<EInvoicingOptions> options,
    ILogger<EInvoicingPlatformClient> logger) : IEInvoicingPlatformClient
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, while explicit
    /// JsonPropertyName attributes on the records override the naming; the same instance serializes
    /// request bodies and reads responses.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Trades an activation code for a token; the request carries no Authorization header because
    /// no token exists yet at this point.
    /// </summary>
    public async Task<ErrorOr<string>> LoginWithActivationCodeAsync(
        string activationCode, CancellationToken cancellationToken = default)
    {
        // Blank input is refused here without a network call, with the same code as a platform
        // refusal.
        if (string.IsNullOrWhiteSpace(activationCode))
        {
            return Error.Validation("EInvoicing.Rejected", "An activation code is required.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, Url("public/login/activation-code"))
        {
            Content = Body(new ActivationLoginRequest(activationCode.Trim())),
        };

        // A success status alone is not enough; the body must still deserialize and carry a token.
        var login = await SendAsync<ActivationLoginResponse>(request, cancellationToken).ConfigureAwait(false);
        if (login.IsError)
        {
            return login.Errors;
        }

        return string.IsNullOrWhiteSpace(login.Value.Token)
            ? Error.Failure("EInvoicing.Rejected", "The platform accepted the activation code but returned no token.")
            : login.Value.Token;
    }

    /// <summary>
    /// A non-blank token argument is used instead of the configured ApiToken, so a token that is
    /// not yet in options can be checked.
    /// </summary>
    public async Task<ErrorOr<PlatformIdentity>> GetIdentityAsync(
        string? token = null, CancellationToken cancellationToken = default)
    {
        // Authorized only fails when neither the argument nor the options hold a non-blank token.
        var request = Authorized(HttpMethod.Get, "user", token);
        if (request.IsError)
        {
            return request.Errors;
        }

        using var message = request.Value;
        var user = await SendAsync<UserEnvelope>(message, cancellationToken).ConfigureAwait(false);
        if (user.IsError)
        {
            return user.Errors;
        }

        var company = user.Value.Company;
        var person = user.Value.User;
        // A user without a company is reported as Forbidden even though the platform answered with
        // success.
        if (company?.Id == null)
        {
            return Error.Forbidden(
                "EInvoicing.Forbidden",
                "The platform account has no company. Activation codes must come from a user of the council's company.");
        }

        // The name falls back from the legal name to the trade name to empty; missing user id or
        // email become empty strings, while Tin may stay null.
        return new PlatformIdentity(
            person?.Id ?? string.Empty,
            person?.Email ?? string.Empty,
            company.Id,
            company.LegalName ?? company.TradeName ?? string.Empty,
            company.Tin);
    }

    /// <summary>
    /// The four upserts differ only in path and item type and share PutBatchAsync.
    /// </summary>
    public Task<ErrorOr<UpsertResult>> UpsertBuyersAsync(
        IReadOnlyList<IntegrationBuyer> buyers, CancellationToken cancellationToken = default)
        => PutBatchAsync("integration/buyers", buyers, cancellationToken);

    public Task<ErrorOr<UpsertResult>> UpsertProductsAsync(
        IReadOnlyList<IntegrationProduct> products, CancellationToken cancellationToken = default)
        => PutBatchAsync("integration/products", products, cancellationToken);

    public Task<ErrorOr<UpsertResult>> UpsertPaymentProvidersAsync(
        IReadOnlyList<IntegrationPaymentProvider> providers, CancellationToken cancellationToken = default)
        => PutBatchAsync("integration/payment-providers", providers, cancellationToken);

    public Task<ErrorOr<UpsertResult>> UpsertAccountStandingsAsync(
        IReadOnlyList<IntegrationAccountStanding> standings, CancellationToken cancellationToken = default)
        => PutBatchAsync("integration/account-standings", standings, cancellationToken);

    public async Task<ErrorOr<CounterTransactionPage>> GetCounterTransactionsAsync(
        string? cursor, int limit, CancellationToken cancellationToken = default)
    {
        // The limit is clamped into 1 to 500, so 0 becomes 1 and 1000 becomes 500. A blank cursor
        // leaves out the after parameter, and any other cursor is URL-escaped.
        var query = $"integration/counter-transactions?limit={Math.Clamp(limit, 1, 500)}"
            + (string.IsNullOrWhiteSpace(cursor) ? string.Empty : $"&after={Uri.EscapeDataString(cursor)}");

        var request = Authorized(HttpMethod.Get, query);
        if (request.IsError)
        {
            return request.Errors;
        }

        using var message = request.Value;
        return await SendAsync<CounterTransactionPage>(message, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ErrorOr<Success>> ReportPostingAsync(
        string documentId, CounterPostingReport report, CancellationToken cancellationToken = default)
    {
        // The document id is escaped so that slashes or spaces in it stay inside one path segment.
        var request = Authorized(HttpMethod.Post, $"integration/counter-transactions/{Uri.EscapeDataString(documentId)}/posting");
        if (request.IsError)
        {
            return request.Errors;
        }

        using var message = request.Value;
        message.Content = Body(report);
        var ack = await SendAsync<Acknowledgement>(message, cancellationToken).ConfigureAwait(false);
        // The acknowledgement's content is discarded, but a body that fails to deserialize or is a
        // JSON null still turns into an error.
        return ack.IsError ? ack.Errors : Result.Success;
    }

    public async Task<ErrorOr<CounterDayTotals>> GetCounterTotalsAsync(
        DateOnly day, CancellationToken cancellationToken = default)
    {
        // The date is sent as a four-digit year, two-digit month and two-digit day joined by
        // hyphens.
        var request = Authorized(HttpMethod.Get, $"integration/counter-totals?date={day:yyyy-MM-dd}");
        if (request.IsError)
        {
            return request.Errors;
        }

        using var message = request.Value;
        return await SendAsync<CounterDayTotals>(message, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ErrorOr<UpsertResult>> PutBatchAsync<T>(
        string path, IReadOnlyList<T> items, CancellationToken cancellationToken)
    {
        // An empty batch is not sent.
        if (items.Count == 0)
        {
            // Returns zero upserted before any token check, so an empty batch succeeds even when
            // no credential is configured.
            return new UpsertResult(0);
        }

        var request = Authorized(HttpMethod.Put, path);
        if (request.IsError)
        {
            return request.Errors;
        }

        using var message = request.Value;
        message.Content = Body(new UpsertBatch<T>(items));
        return await SendAsync<UpsertResult>(message, cancellationToken).ConfigureAwait(false);
    }

    // ------------------------------------------------------------------ transport

    private static StringContent Body<T>(T value) =>
        new(JsonSerializer.Serialize(value, Json), Encoding.UTF8, "application/json");

    private Uri Url(string path)
    {
        var baseUrl = options.CurrentValue.BaseUrl;
        // A missing BaseUrl falls back to a fixed default rather than failing.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            baseUrl = "https://einvoicing-hub.example/api";
        }

        return new Uri(new Uri(baseUrl.TrimEnd('/') + '/'), path.TrimStart('/'));
    }

    private ErrorOr<HttpRequestMessage> Authorized(HttpMethod method, string path, string? token = null)
    {
        // A whitespace-only token argument counts as absent and falls back to the configured
        // ApiToken.
        var bearer = string.IsNullOrWhiteSpace(token) ? options.CurrentValue.ApiToken : token;
        if (string.IsNullOrWhiteSpace(bearer))
        {
            // Without any token no request is built, so nothing is sent.
            return PlatformErrors.NotLinkedError();
        }

        return new HttpRequestMessage(method, Url(path))
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", bearer) },
        };
    }

    /// <summary>
    /// The caller keeps ownership of the request and disposes it; this method only adds a header
    /// and disposes the response.
    /// </summary>
    private async Task<ErrorOr<T>> SendAsync<T>(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // The Accept header is added here, so every request through this method asks for JSON
        // whether or not it is authorized.
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        HttpResponseMessage response;
        // The filter catches transport errors and HttpClient timeouts, which surface as
        // TaskCanceledException while the caller's token is not cancelled. A cancellation by the
        // caller still propagates as an exception, and so does any other exception type.
        try
        {
            response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                   || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // The same answer whether the box is offline or the platform is down.
            logger.LogWarning(
                ex,
                "E-invoicing platform unreachable: {Method} {Path}",
                request.Method,
                request.RequestUri?.AbsolutePath);
            // Both cases share the code EInvoicing.Unreachable, the same code used for unexpected
            // status codes.
            return Error.Failure("EInvoicing.Unreachable", "The e-invoicing platform could not be reached: " + ex.Message);
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                T? value;
                try
                {
                    // A body that is not valid JSON for T is caught below as a shape error instead
                    // of escaping as an exception.
                    value = await response.Content.ReadFromJsonAsync<T>(Json, cancellationToken).ConfigureAwait(false);
                }
                catch (JsonException ex)
                {
                    return Error.Failure(
                        "EInvoicing.Rejected",
                        "The e-invoicing platform's answer to " + request.RequestUri?.AbsolutePath
                        + " was not the expected shape: " + ex.Message);
                }

                // A literal JSON null deserializes to null and is reported as an empty response.
                return value == null
                    ? (ErrorOr<T>)Error.Failure("EInvoicing.Rejected", "The e-invoicing platform returned an empty response.")
                    : value;
            }

            // The body is read before the switch so that most refusals can carry the platform's
            // own text; a 401 ignores it and always asks for relinking.
            var message = await ReadMessageAsync(response, cancellationToken).ConfigureAwait(false);
            // 400, 422 and 409 become validation errors and 404 becomes NotFound. Any other
            // failure status, such as 500, maps to Unreachable with the numeric code, for example
            // "answered 500: ...".
            return response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => Error.Unauthorized(
                    "EInvoicing.Unauthorized",
                    "The e-invoicing platform rejected the credential; it may have been revoked. Link the council again."),
                HttpStatusCode.Forbidden => Error.Forbidden("EInvoicing.Forbidden", message ?? "Forbidden by the e-invoicing platform."),
                HttpStatusCode.NotFound => Error.NotFound(
                    "EInvoicing.NotSupported",
                    "The e-invoicing platform has no " + request.RequestUri?.AbsolutePath + (message == null ? string.Empty : ": " + message)),
                HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity or HttpStatusCode.Conflict =>
                    Error.Validation(
                        "EInvoicing.Rejected",
                        message ?? $"The e-invoicing platform rejected the request ({(int)response.StatusCode})."),
                _ => Error.Failure(
                    "EInvoicing.Unreachable",
                    $"The e-invoicing platform answered {(int)response.StatusCode}{(message == null ? string.Empty : ": " + message)}"),
            };
        }
    }

    /// <summary>
    /// Reads the `message` of a refusal; null when the body carries none or cannot be read.
    /// </summary>
    private static async Task<string?> ReadMessageAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Error bodies may be HTML or empty, so any read or parse failure is swallowed.
        try
        {
            var body = await response.Content.ReadFromJsonAsync<PlatformMessage>(Json, cancellationToken).ConfigureAwait(false);
            // A message that is present but blank is treated as missing, so callers fall back to
            // their generic text.
            return string.IsNullOrWhiteSpace(body?.Message) ? null : body.Message;
        }
        catch (Exception)
        {
            // Returning null makes SendAsync use its default wording for the status.
            return null;
        }
    }
}

/// <summary>The body of a batch push.</summary>
public sealed record UpsertBatch<T>(
    [property: JsonPropertyName("items")] IReadOnlyList<T> Items);

/// <summary>The platform's answer to a batch push.</summary>
public sealed record UpsertResult(
    [property: JsonPropertyName("upserted")] int Upserted);
