using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace CalvoRia.SharedKernel.Infrastructure.Configuration;

/// <summary>
/// EF Core implementation of <see cref="IChannelSettingsRepository"/>.
/// </summary>
public class EfChannelSettingsRepository : IChannelSettingsRepository
{
    private readonly IDbContextFactory<ChannelSettingsDbContext> _factory;

    public EfChannelSettingsRepository(IDbContextFactory<ChannelSettingsDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<List<DistributionChannelSettings>> GetByAccountAsync(string accountNumber, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.ChannelSettings.Where(e => e.AccountNumber == accountNumber).ToListAsync(ct);
    }

    public async Task<DistributionChannelSettings?> GetByAccountAndChannelAsync(string accountNumber, string channel, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.ChannelSettings.FirstOrDefaultAsync(e => e.AccountNumber == accountNumber && e.Channel == channel, ct);
    }

    public async Task<List<DistributionChannelSettings>> GetGlobalDefaultsAsync(CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.ChannelSettings.Where(e => e.AccountNumber == null || e.AccountNumber == string.Empty).ToListAsync(ct);
    }

    public async Task UpsertAsync(DistributionChannelSettings settings, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var existing = await db.ChannelSettings.FirstOrDefaultAsync(e => e.AccountNumber == settings.AccountNumber && e.Channel == settings.Channel, ct);
        if (existing is null)
        {
            db.ChannelSettings.Add(settings);
        }
        else
        {
            existing.IsEnabled         = settings.IsEnabled;
            existing.Priority          = settings.Priority;
            existing.MaxRetryAttempts  = settings.MaxRetryAttempts;
            existing.EmailAddress      = settings.EmailAddress;
            existing.MobileNumber      = settings.MobileNumber;
            existing.CustomerName      = settings.CustomerName;
            existing.ChannelConfigJson = settings.ChannelConfigJson;
        }
        await db.SaveChangesAsync(ct);
    }
}
