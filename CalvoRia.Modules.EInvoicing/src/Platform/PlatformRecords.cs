using System.Text.Json.Serialization;

namespace CalvoRia.Modules.EInvoicing.Platform;

/// <summary>Who an activation code or token belongs to: the platform user and their company.</summary>
public sealed record PlatformIdentity(string UserId, string Email, string CompanyId, string CompanyName, string? Tin);

/// <summary>The body of <c>POST public/login/activation-code</c>.</summary>
public sealed record ActivationLoginRequest(string ActivationCode);

/// <summary>The platform's answer to an activation-code login.</summary>
public sealed record ActivationLoginResponse(string? Token);

/// <summary>The body of <c>GET user</c>: the signed-in user and their company.</summary>
public sealed record UserEnvelope(PlatformUser? User, PlatformCompany? Company);

public sealed record PlatformUser(string? Id, string? Email);

public sealed record PlatformCompany(
    string? Id,
    string? LegalName,
    string? TradeName,
    string? Tin);

/// <summary>The <c>{"message":"…"}</c> body of a refusal.</summary>
public sealed record PlatformMessage([property: JsonPropertyName("message")] string? Message);
