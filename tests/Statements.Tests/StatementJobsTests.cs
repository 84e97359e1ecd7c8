using CalvoRia.Modules.Payslips.Infrastructure;
using CalvoRia.Modules.Statements.Domain;
using CalvoRia.Modules.Statements.Infrastructure;
using CalvoRia.Modules.Statements.Jobs;
using System.Text.Json;
using CalvoRia.SharedKernel.Contracts.Modules;
using Hangfire;
using Hangfire.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Telvonex.SagePastel.Bridge.Host.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace Statements.Tests;

public sealed class StatementJobsTests
{
    [Fact]
    public async Task Fresh_databases_built_from_the_migrations_match_both_models()
    {
        await using var env = await StEnv.StartAsync();
        using var scope = env.Services.CreateScope();
        // HasPendingModelChanges compares the current model with the latest migration snapshot, so
        // false means the migrations StartAsync applied describe both models.
        Assert.False(scope.ServiceProvider.GetRequiredService<PayslipsDbContext>().Database.HasPendingModelChanges());
        Assert.False(scope.ServiceProvider.GetRequiredService<StatementsDbContext>().Database.HasPendingModelChanges());
    }

    [Fact]
    public async Task Generation_job_creates_a_generated_workflow_per_account_in_range_and_drops_the_checkpoint()
    {
        await using var env = await StEnv.StartAsync();
        await env.RunAsync<StatementGenerationJob>(j => j.ExecuteAsync(CancellationToken.None));

        var rows = await env.Db<StatementsDbContext, List<StatementWorkflow>>(db => db.StatementWorkflows.OrderBy(w => w.AccountNumber).ToListAsync());
        // Account numbers are stored zero-padded, as the 000000001002 used below shows, so leading
        // zeros are trimmed before comparing. Account 1009 is outside the 1001 to 1004 range and
        // gets no workflow.
        Assert.Equal(["1001", "1002", "1003", "1004"], rows.Select(r => r.AccountNumber.TrimStart('0')));
        Assert.All(rows, r => Assert.Equal(StatementWorkflowStatus.Generated_ReadyForDistribution, r.Status));
        // Each currency comes from the ERP seed, where only 1002 is held in ZWG.
        Assert.Equal(["USD", "ZWG", "USD", "USD"], rows.Select(r => r.CurrencyCode));
        Assert.Equal("B. Ncube", rows[1].CustomerName);
        Assert.All(rows, r => Assert.Equal((StEnv.LastMonth.Year, StEnv.LastMonth.Month), (r.PeriodYear, r.PeriodMonth)));
        // The checkpoint is removed once a pass over the whole range completes.
        Assert.Equal(0, await env.Db<StatementsDbContext, int>(db => db.StatementGenerationCheckpoints.CountAsync()));
        // Four outbox messages, one for each generated workflow, since StEnv turns the
        // event-driven outbox on.
        Assert.Equal(4, await env.Db<StatementsDbContext, int>(db => db.OutboxMessages.CountAsync()));
    }

    [Fact]
    public async Task An_account_that_cannot_take_the_erp_statement_is_recorded_and_the_run_goes_on()
    {
        await using var env = await StEnv.StartAsync();
        var (y, m) = (StEnv.LastMonth.Year, StEnv.LastMonth.Month);
        await env.Db<StatementsDbContext, int>(db =>
        {
            // An earlier run left 1002's workflow in USD; the ERP now states the account in ZWG.
            db.StatementWorkflows.Add(StatementWorkflow.Create(y, m, "000000001002", 1, "USD").Value);
            return db.SaveChangesAsync();
        });

        await env.RunAsync<StatementGenerationJob>(j => j.ExecuteAsync(CancellationToken.None));

        var rows = await env.Db<StatementsDbContext, List<StatementWorkflow>>(db => db.StatementWorkflows.OrderBy(w => w.AccountNumber).ToListAsync());
        // Only 1002 fails and the other three accounts still reach Generated, so one account's
        // error does not stop the pass.
        Assert.Equal([StatementWorkflowStatus.Generated_ReadyForDistribution, StatementWorkflowStatus.Failed_Generation,
            StatementWorkflowStatus.Generated_ReadyForDistribution, StatementWorkflowStatus.Generated_ReadyForDistribution], rows.Select(r => r.Status));
        Assert.Contains("cannot be changed to ZWG", rows[1].LastErrorMessage);
        // The failure is recorded in three places: a RetryCount of 1, one WorkflowErrorLogs entry
        // and an error entry in history.
        Assert.Equal(1, rows[1].RetryCount);
        Assert.Equal(1, await env.Db<StatementsDbContext, int>(db => db.WorkflowErrorLogs.CountAsync(e => e.WorkflowId == rows[1].Id)));
        Assert.True(await env.Db<StatementsDbContext, bool>(db => db.StatementWorkflowHistories.AnyAsync(h => h.StatementWorkflowId == rows[1].Id && h.IsError)));
    }

    [Fact]
    public async Task A_run_resumes_after_the_checkpoint_of_an_interrupted_pass()
    {
        await using var env = await StEnv.StartAsync();
        await env.Db<StatementsDbContext, int>(db =>
        {
            // A checkpoint for this period saying 1002 was the last account finished, as if an
            // earlier pass had stopped right after it.
            db.StatementGenerationCheckpoints.Add(new StatementGenerationCheckpoint
            {
                PeriodYear = StEnv.LastMonth.Year, PeriodMonth = StEnv.LastMonth.Month, LastCompletedAccount = 1002m,
            });
            return db.SaveChangesAsync();
        });

        await env.RunAsync<StatementGenerationJob>(j => j.ExecuteAsync(CancellationToken.None));

        var accounts = await env.Db<StatementsDbContext, List<string>>(db => db.StatementWorkflows.Select(w => w.AccountNumber).OrderBy(a => a).ToListAsync());
        // Only the accounts after the checkpoint are generated; 1001 and 1002 are skipped without
        // any check of their own.
        Assert.Equal(["000000001003", "000000001004"], accounts);
        Assert.Equal(0, await env.Db<StatementsDbContext, int>(db => db.StatementGenerationCheckpoints.CountAsync()));
    }

    [Fact]
    public async Task With_a_currency_aware_erp_generation_runs_one_pass_per_currency_in_its_own_period()
    {
        var dir = Directory.CreateTempSubdirectory("sage-bridge-").FullName;
        // The bridge listens on a port FreePort picked, and the engine is pointed at the same URL
        // below.
        var url = $"http://127.0.0.1:{StEnv.FreePort()}/";
        // The bridge's shared secret is stored through DpapiSecret.Encrypt, while the engine
        // receives the plain secret in its settings.
        File.WriteAllText(Path.Combine(dir, "bridge.json"), JsonSerializer.Serialize(new
        {
            Listen = new { Url = url, SharedSecret = DpapiSecret.Encrypt("bridge-secret") },
            Pastel = new { SqlServer = "sql01", CompanyDatabase = "SAGE_ZAR", CurrencyMode = "MultiCurrencyModule", HomeCurrencyCode = "ZAR", ArGlAccountCode = "8400" },
        }));
        // Two customers in different currencies, each with a single invoice in a different month.
        File.WriteAllText(Path.Combine(dir, "sage-ledger.json"), """
            { "customers": [ { "accountNumber": "ACC001", "name": "Mbeki Holdings", "currency": "ZAR" }, { "accountNumber": "USD001", "name": "Harare Freight", "currency": "USD" } ],
              "invoices": [ { "accountNumber": "ACC001", "reference": "INV1", "date": "2026-11-05", "amount": 450.00, "description": "Rates" },
                            { "accountNumber": "USD001", "reference": "INV2", "date": "2026-09-07", "amount": 75.00, "description": "Levy" } ] }
            """);
        await using var bridge = SagePastelBridge.BridgeHost.Build(["--config", Path.Combine(dir, "bridge.json")]);
        await bridge.StartAsync();
        // Switches the engine to the Sage provider at the bridge's URL; the text range A to Z
        // covers both account numbers.
        await using var env = await StEnv.StartAsync(new()
        {
            ["ErpSettings:ActiveProvider"] = "Sage", ["ErpSettings:Sage:BridgeUrl"] = url, ["ErpSettings:Sage:BridgeSharedSecret"] = "bridge-secret",
            ["ErpSettings:StatementStartAccount"] = "A", ["ErpSettings:StatementEndAccount"] = "Z",
        });

        await env.RunAsync<StatementGenerationJob>(j => j.ExecuteAsync(CancellationToken.None));

        var rows = await env.Db<StatementsDbContext, List<StatementWorkflow>>(db => db.StatementWorkflows.OrderBy(w => w.AccountNumber).ToListAsync());
        // Each currency pass takes its period from that customer's invoice month, not from
        // StEnv.LastMonth.
        Assert.Equal([("ACC001", "ZAR", 2026, 11), ("USD001", "USD", 2026, 9)], rows.Select(r => (r.AccountNumber, r.CurrencyCode, r.PeriodYear, r.PeriodMonth)));
        Assert.All(rows, r => Assert.Equal(StatementWorkflowStatus.Generated_ReadyForDistribution, r.Status));
        Assert.Equal(0, await env.Db<StatementsDbContext, int>(db => db.StatementGenerationCheckpoints.CountAsync()));
    }

    [Fact]
    public async Task Module_registrars_schedule_the_jobs_with_their_methods()
    {
        // Enabling payslip generation in settings makes its registrar add that job.
        await using var env = await StEnv.StartAsync(new() { ["WorkflowJobs:PayslipGeneration:Enabled"] = "true" });
        var jobs = new RecordingJobs();
        using var scope = env.Services.CreateScope();
        // Every registered registrar writes into RecordingJobs instead of into Hangfire.
        foreach (var registrar in scope.ServiceProvider.GetServices<IRecurringJobRegistrar>())
            registrar.RegisterJobs(jobs, scope.ServiceProvider.GetRequiredService<IConfiguration>());

        Assert.Equal("PayslipGenerationJob.ExecuteAsync", jobs.Added["payslip-generation"]);
        Assert.Equal("PayslipDataPurgeJob.ExecuteAsync", jobs.Added["payslip-data-purge"]);
        // With this configuration, the payslip distribution job is removed rather than scheduled.
        Assert.Contains("payslip-distribution", jobs.Removed);
        // The statement distribution job's id carries the channel name and runs the
        // channel-specific method.
        Assert.Equal("StatementDistributionJob.ExecuteChannelAsync", jobs.Added["workflow-job-statementdistribution-soltevik"]);
        Assert.Contains("StatementGenerationJob.ExecuteAsync", jobs.Added.Values);
        Assert.Contains("StatementArchivalJob.ExecuteAsync", jobs.Added.Values);
    }

    private sealed class RecordingJobs : IRecurringJobManager
    {
        public Dictionary<string, string> Added { get; } = [];
        public List<string> Removed { get; } = [];
        /// <summary>
        /// Keeps only the type and method names under each recurring job id; the cron expression
        /// and options are dropped, and a repeated id overwrites the earlier entry.
        /// </summary>
        public void AddOrUpdate(string recurringJobId, Job job, string cronExpression, RecurringJobOptions options) => Added[recurringJobId] = $"{job.Type.Name}.{job.Method.Name}";
        public void Trigger(string recurringJobId) { }
        public void RemoveIfExists(string recurringJobId) => Removed.Add(recurringJobId);
    }
}
