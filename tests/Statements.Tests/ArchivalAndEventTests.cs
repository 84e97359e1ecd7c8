using CalvoRia.Modules.Statements.Domain;
using CalvoRia.Modules.Statements.Infrastructure;
using CalvoRia.Modules.Statements.Jobs;
using CalvoRia.SharedKernel.Configuration;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using System.Diagnostics;
using System.Text.Json;
using CalvoRia.SharedKernel.Infrastructure.Mqtt;
using CalvoRia.SharedKernel.Infrastructure.Security;
using Microsoft.EntityFrameworkCore;
using MQTTnet;

namespace Statements.Tests;

public sealed class ArchivalTests
{
    [Fact]
    public async Task Archival_soft_deletes_old_finished_workflows_then_purges_them_with_their_history_and_distributions()
    {
        await using var env = await StEnv.StartAsync();
        var old = DateTime.UtcNow.AddMonths(-8);
        var (oldId, recentId) = await env.Db<StatementsDbContext, (Guid, Guid)>(async db =>
        {
            StatementWorkflow Finished(int y, int m, string account)
            {
                var w = StatementWorkflow.Create(y, m, account, 1, "USD").Value;
                w.MarkGenerated("{}");
                w.MarkFailed(StatementWorkflowStatus.Failed_Generation, "x");
                db.StatementWorkflows.Add(w);
                db.StatementWorkflowHistories.Add(new StatementWorkflowHistory { StatementWorkflowId = w.Id, JobName = "t", Message = "t", NewStatus = w.Status, Timestamp = DateTimeOffset.UtcNow });
                db.StatementDistributions.Add(new StatementDistribution { StatementWorkflowId = w.Id, Channel = DistributionChannel.Soltevik, Status = DistributionStatus.Failed });
                return w;
            }
            var (a, b) = (Finished(old.Year, old.Month, "1001"), Finished(DateTime.UtcNow.Year, DateTime.UtcNow.Month, "1002"));
            await db.SaveChangesAsync();
            return (a.Id, b.Id);
        });

        await env.RunAsync<StatementArchivalJob>(j => j.ExecuteAsync());
        var rows = await env.Db<StatementsDbContext, List<StatementWorkflow>>(db => db.StatementWorkflows.IgnoreQueryFilters().ToListAsync());
        Assert.Equal(2, rows.Count);
        Assert.NotNull(rows.Single(r => r.Id == oldId).DeletedTimestamp);
        Assert.Null(rows.Single(r => r.Id == recentId).DeletedTimestamp);
        Assert.Equal([recentId], await env.Db<StatementsDbContext, List<Guid>>(db => db.StatementWorkflows.Select(w => w.Id).ToListAsync()));

        // Seven months on, the soft-deleted row is past the 12-month purge window.
        var past = DateTimeOffset.UtcNow.AddMonths(-7).ToUnixTimeMilliseconds();
        await env.Db<StatementsDbContext, int>(db => db.StatementWorkflows.IgnoreQueryFilters().Where(w => w.Id == oldId)
            .ExecuteUpdateAsync(s => s.SetProperty(w => w.DeletedTimestamp, past)));
        await env.RunAsync<StatementArchivalJob>(j => j.ExecuteAsync());

        Assert.Equal([recentId], await env.Db<StatementsDbContext, List<Guid>>(db => db.StatementWorkflows.IgnoreQueryFilters().Select(w => w.Id).ToListAsync()));
        Assert.Equal([recentId], await env.Db<StatementsDbContext, List<Guid>>(db => db.StatementWorkflowHistories.IgnoreQueryFilters().Select(h => h.StatementWorkflowId).ToListAsync()));
        Assert.Equal([recentId], await env.Db<StatementsDbContext, List<Guid>>(db => db.StatementDistributions.IgnoreQueryFilters().Select(d => d.StatementWorkflowId).ToListAsync()));
    }
}

public sealed class StatementEventTests
{
    private static readonly string? Mosquitto = new[] { "/usr/sbin/mosquitto", "/usr/bin/mosquitto" }.FirstOrDefault(File.Exists);

    [Fact]
    public async Task A_generated_statement_reaches_the_mqtt_topic_through_the_outbox()
    {
        Assert.True(Mosquitto is not null, "mosquitto is not installed (.ci/run installs it)");
        var port = StEnv.FreePort();
        using var broker = Process.Start(new ProcessStartInfo(Mosquitto!, $"-p {port}") { RedirectStandardError = true, RedirectStandardOutput = true })!;
        try
        {
            using var client = new MqttClientFactory().CreateMqttClient();
            var received = new TaskCompletionSource<(string Topic, string Payload)>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.ApplicationMessageReceivedAsync += e =>
            {
                received.TrySetResult((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
                return Task.CompletedTask;
            };
            for (var attempt = 0; ; attempt++)
            {
                try { await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build()); break; }
                catch (Exception) when (attempt < 100) { await Task.Delay(50); }
            }
            await client.SubscribeAsync("default-tenant.debtors.statements");

            await using var env = await StEnv.StartAsync(new()
            {
                ["ErpSettings:StatementStartAccount"] = "1003", ["ErpSettings:StatementEndAccount"] = "1003",
                ["Mqtt:Enabled"] = "true", ["Mqtt:BrokerHost"] = "127.0.0.1", ["Mqtt:BrokerPort"] = port.ToString(),
                ["Mqtt:ClientId"] = "statements-tests-" + Guid.NewGuid().ToString("N"),
            }, (services, config) =>
            {
                services.AddSharedDataProtection(Directory.CreateTempSubdirectory("statements-keys-").FullName);
                services.AddMqttPublisher(config);
            });
            await env.RunAsync<StatementGenerationJob>(j => j.ExecuteAsync(CancellationToken.None));
            Assert.NotEmpty(env.Jobs); // the outbox interceptor enqueued the outbox pump
            await env.RunQueuedAsync();

            var (topic, payload) = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            var workflow = await env.Db<StatementsDbContext, StatementWorkflow>(db => db.StatementWorkflows.SingleAsync());
            using var message = JsonDocument.Parse(payload);
            Assert.Equal("default-tenant.debtors.statements", topic);
            Assert.Equal(workflow.Id, message.RootElement.GetProperty("workflowId").GetGuid());
            Assert.Equal("StatementGenerated", message.RootElement.GetProperty("eventType").GetString());
            Assert.Equal(0, await env.Db<StatementsDbContext, int>(db => db.OutboxMessages.CountAsync(m => m.ProcessedOnUtcTimestamp == null)));
        }
        finally
        {
            broker.Kill();
        }
    }
}
