using CalvoRia.SharedKernel.Contracts.Persistence;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Models;
using Telvonex.Windows.Host.Updates;
using ErrorOr;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.Payments.Infrastructure.Update;

/// <summary>
/// Host <see cref="IUpdateManifestSource"/> that asks Soltevik for the update manifest of this engine,
/// identified by the latest local heartbeat (<c>InstanceId</c> and version). The channel comes from
/// <c>UpdateCheckSettings.Channel</c> when it is set, otherwise from the heartbeat.
/// </summary>
public sealed class SoltevikUpdateManifestSource : IUpdateManifestSource
{
    private readonly IHeartbeatRepository _heartbeatRepository;
    private readonly ISoltevikService _soltevikService;
    private readonly IOptionsMonitor<UpdateCheckSettings> _settings;

    public SoltevikUpdateManifestSource(
        IHeartbeatRepository heartbeatRepository,
        ISoltevikService soltevikService,
        IOptionsMonitor<UpdateCheckSettings> settings)
    {
        _heartbeatRepository = heartbeatRepository;
        _soltevikService = soltevikService;
        _settings = settings;
    }

    public async Task<ErrorOr<UpdateManifest>> GetManifestAsync(CancellationToken cancellationToken = default)
    {
        // The latest heartbeat is the only source of this engine's InstanceId, so without one no
        // request is made and a failure comes back instead.
        var heartbeat = await _heartbeatRepository.GetLatestHeartbeatAsync(cancellationToken);
        if (heartbeat is null)
            return Error.Failure("NoHeartbeat", "No local heartbeat recorded yet; cannot identify this engine to Soltevik.");

        var configuredChannel = _settings.CurrentValue.Channel;
        // A blank or whitespace-only configured channel counts as unset, so the heartbeat's
        // channel is used; the setting is read on each call, so a change applies to the next
        // check.
        var channel = !string.IsNullOrWhiteSpace(configuredChannel) ? configuredChannel : heartbeat.Channel;

        var result = await _soltevikService.GetSyncUpdateManifestAsync(
            heartbeat.InstanceId,
            string.IsNullOrWhiteSpace(heartbeat.Version) ? null : heartbeat.Version,
            channel,
            cancellationToken);

        // Soltevik errors are passed through unchanged, so callers see the same error codes the
        // service produced.
        if (result.IsError)
            return result.Errors;

        return Map(result.Value);
    }

    /// <summary>
    /// Field-for-field copy; a field added to SyncUpdateManifest or UpdateManifest must be added
    /// here too or it stays at its default.
    /// </summary>
    private static UpdateManifest Map(SyncUpdateManifest manifest) => new()
    {
        Channel = manifest.Channel,
        ApprovedVersion = manifest.ApprovedVersion,
        MinimumVersion = manifest.MinimumVersion,
        RollbackVersion = manifest.RollbackVersion,
        InstallerUrl = manifest.InstallerUrl,
        Sha256 = manifest.Sha256,
        UpdateAvailable = manifest.UpdateAvailable,
        UpdateRequired = manifest.UpdateRequired,
        RollbackRequired = manifest.RollbackRequired,
        Status = manifest.Status
    };
}
