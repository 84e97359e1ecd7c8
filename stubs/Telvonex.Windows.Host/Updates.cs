// Stand-in for the maker's Telvonex.Windows.Host library: the update manifest types CalvoRia.Modules.Payments uses (the manifest, its
// sources, the check settings and the update state marker). The HTTP source reads a manifest JSON from a configured URL;
// the composite source asks its first source and falls back to the second when the first fails.
using System.Net.Http.Json;
using System.Text.Json;
using ErrorOr;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Telvonex.Windows.Host.Updates;

public sealed class UpdateManifest
{
    public string? Channel { get; init; }
    public string? ApprovedVersion { get; init; }
    public string? MinimumVersion { get; init; }
    public string? RollbackVersion { get; init; }
    public string? InstallerUrl { get; init; }
    public string? Sha256 { get; init; }
    public bool UpdateAvailable { get; init; }
    public bool UpdateRequired { get; init; }
    public bool RollbackRequired { get; init; }
    public string? Status { get; init; }
}

public interface IUpdateManifestSource
{
    Task<ErrorOr<UpdateManifest>> GetManifestAsync(CancellationToken cancellationToken = default);
}

public sealed class UpdateCheckSettings
{
    /// <summary>Release channel to ask for; blank leaves the choice to the source.</summary>
    public string? Channel { get; set; }

    /// <summary>Where <see cref="HttpUpdateManifestSource"/> reads the manifest JSON.</summary>
    public string? ManifestUrl { get; set; }
}

/// <summary>The host's update state, registered as a singleton by CalvoRia.Modules.Payments; no member of it is called in the tree.</summary>
public interface IUpdateState;

public sealed class UpdateState : IUpdateState;

/// <summary>GETs <c>ManifestUrl</c> (with <c>?channel=</c> when a channel is set) and reads the manifest JSON.</summary>
public sealed class HttpUpdateManifestSource(IHttpClientFactory httpClientFactory, IOptionsMonitor<UpdateCheckSettings> settings)
    : IUpdateManifestSource
{
    public async Task<ErrorOr<UpdateManifest>> GetManifestAsync(CancellationToken cancellationToken = default)
    {
        var current = settings.CurrentValue;
        if (string.IsNullOrWhiteSpace(current.ManifestUrl))
            return Error.Failure("UpdateManifest.NotConfigured", "No update manifest URL is configured.");

        var url = string.IsNullOrWhiteSpace(current.Channel)
            ? current.ManifestUrl
            : $"{current.ManifestUrl}{(current.ManifestUrl.Contains('?') ? '&' : '?')}channel={Uri.EscapeDataString(current.Channel)}";
        try
        {
            using var client = httpClientFactory.CreateClient(nameof(HttpUpdateManifestSource));
            var manifest = await client.GetFromJsonAsync<UpdateManifest>(url, JsonSerializerOptions.Web, cancellationToken);
            return manifest is null
                ? Error.Failure("UpdateManifest.Empty", $"The update manifest at {url} was empty.")
                : manifest;
        }
        catch (HttpRequestException ex)
        {
            return Error.Failure("UpdateManifest.Unreachable", $"The update manifest at {url} could not be fetched: {ex.Message}");
        }
        catch (JsonException ex)
        {
            return Error.Failure("UpdateManifest.Unreadable", $"The update manifest at {url} could not be read: {ex.Message}");
        }
    }
}

/// <summary>Asks <paramref name="first"/>; when it fails, asks <paramref name="second"/>. When both fail, both errors come back.</summary>
public sealed class CompositeUpdateManifestSource(
    IUpdateManifestSource first,
    IUpdateManifestSource second,
    ILogger<CompositeUpdateManifestSource> logger) : IUpdateManifestSource
{
    public async Task<ErrorOr<UpdateManifest>> GetManifestAsync(CancellationToken cancellationToken = default)
    {
        var primary = await first.GetManifestAsync(cancellationToken);
        if (!primary.IsError) return primary;

        logger.LogInformation("Update manifest from {Source} failed ({Error}); trying {Fallback}",
            first.GetType().Name, primary.FirstError.Description, second.GetType().Name);
        var fallback = await second.GetManifestAsync(cancellationToken);
        return fallback.IsError ? primary.Errors.Concat(fallback.Errors).ToList() : fallback;
    }
}
