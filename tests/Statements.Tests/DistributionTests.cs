/*
 * Tests statement distribution after StatementGenerationJob has run for last month. GeneratedAsync
 * prepares the environment and calls GoLiveAsync with three names before any distribution job
 * runs. With the Soltevik channel on, one bill is submitted per statement, singly or in bulk, and
 * every workflow and distribution ends Completed. With it off, nothing is sent and preflight
 * reports the channel problems.
 */
using CalvoRia.Modules.Statements.Domain;
using CalvoRia.Modules.Statements.Infrastructure;
using CalvoRia.Modules.Statements.Jobs;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Infrastructure.Channels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Statements.Tests;

public sealed class DistributionTests
{
    private static async Task<StEnv> GeneratedAsync(Dictionary<string, string?>? settings = null)
    {
        var env = await StEnv.StartAsync(settings);
        await env.RunAsync<StatementGenerationJob>(j => j.ExecuteAsync(CancellationToken.None));
        await env.GoLiveAsync("bills", "statements", "bulk-bill-import");
        return env;
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Soltevik_channel_job_submits_one_bill_per_statement_singly_or_in_bulk(bool bulk)
    {
        // Both settings of UseBulkSubmit must give the same bills and the same rows.
        await using var env = await GeneratedAsync(new() { ["Statements:Distribution:Soltevik:UseBulkSubmit"] = bulk.ToString() });

        await env.RunAsync<StatementDistributionJob>(j => j.ExecuteChannelAsync(DistributionChannel.Soltevik));

        Assert.Equal(["000000001001", "000000001002", "000000001003", "000000001004"], env.Platform.Bills.Select(b => b.AccountNumber).Order());
        Assert.Equal(2650m, env.Platform.Bills.Single(b => b.AccountNumber == "000000001002").Amount);
        var rows = await env.Db<StatementsDbContext, List<StatementWorkflow>>(db => db.StatementWorkflows.ToListAsync());
        Assert.All(rows, r => Assert.Equal(StatementWorkflowStatus.Completed, r.Status));
        var sent = await env.Db<StatementsDbContext, List<StatementDistribution>>(db => db.StatementDistributions.ToListAsync());
        Assert.Equal(4, sent.Count);
        Assert.All(sent, d => Assert.Equal((DistributionChannel.Soltevik, DistributionStatus.Completed), (d.Channel, d.Status)));
        var period = $"{StEnv.LastMonth:yyyyMM}";
        // Each reference is "HRE", then the account number, then yyyyMM. For account 000000001002
        // with last month 2026-11, that is HRE000000001002202611.
        Assert.Equal(rows.Select(r => $"HRE{r.AccountNumber}{period}").Order(), sent.Select(d => d.ReferenceId).Order());
    }

    [Fact]
    public async Task Preflight_reports_the_channels_that_are_off_and_the_job_then_sends_nothing()
    {
        await using var env = await GeneratedAsync(new()
        {
            ["StatementDistribution:Channels:Soltevik:Enabled"] = "false",
            ["StatementDistribution:Channels:Email:Enabled"] = "true",
        });

        // With Soltevik off nothing is submitted, and the workflows stay
        // Generated_ReadyForDistribution.
        await env.RunAsync<StatementDistributionJob>(j => j.ExecuteChannelAsync(DistributionChannel.Soltevik));

        Assert.Empty(env.Platform.Bills);
        using var scope = env.Services.CreateScope();
        var preflight = await scope.ServiceProvider.GetRequiredService<IDistributionPreflightService>().ValidateAsync();
        // The errors come in a fixed order: no usable channel first, then Email, which is enabled
        // but reported as unimplemented.
        Assert.Equal(["Preflight.NoChannels", "Preflight.UnimplementedChannel"], preflight.Errors.Select(e => e.Code));
        Assert.Contains("Email", preflight.Errors[1].Description);
        Assert.All(await env.Db<StatementsDbContext, List<StatementWorkflow>>(db => db.StatementWorkflows.ToListAsync()),
            r => Assert.Equal(StatementWorkflowStatus.Generated_ReadyForDistribution, r.Status));
    }
}
