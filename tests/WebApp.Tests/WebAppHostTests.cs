/*
 * WebAppHostTests share one fiscalisation-on WebAppHost and use real HTTP, SignalR and Hangfire to
 * check startup logs, scheduled jobs, diagnostics export, receipt PDFs, hub progress, status
 * endpoints, archival, page rendering and the remote-access gate. FiscalisationOffTests and
 * MqttOnTests build and dispose their own hosts because they need different settings. MqttOnTests
 * also starts a local mosquitto broker and an ERP server, then follows statement generation
 * through to MQTT messages. Configuration changed on the shared host is set back in finally.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CalvoRia.Modules.Fiscalization.Domain;
using CalvoRia.Modules.Fiscalization.Infrastructure;
using CalvoRia.Modules.Payments.Application;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.Modules.Statements.Infrastructure;
using CalvoRia.SharedKernel.Configuration.Jobs;
using CalvoRia.SharedKernel.Infrastructure.Mqtt;
using CalvoRia.WebApp.Services.Scheduling;
using DalrofenErp;
using Microsoft.EntityFrameworkCore;
using MQTTnet;
using CalvoRia.SharedKernel.Configuration;
using Telvonex.FDMS.Contracts.Models.Dtos;
using CalvoRia.SharedKernel.Contracts.Operations;
using CalvoRia.WebApp.Hubs;
using CalvoRia.WebApp.Services;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace WebApp.Tests;

public sealed class WebAppHostTests(WebAppHost host) : IClassFixture<WebAppHost>
{
    [Fact]
    public async Task Starts_logs_discovered_modules_and_plugins_and_schedules_module_jobs()
    {
        // Up to 1000 entries are fetched so the startup discovery lines are included.
        var logs = await host.Client.GetStringAsync("/observability/logs?take=1000");
        Assert.Contains("=== Module Discovery Results ===", logs);
        Assert.Contains("CalvoRia.Modules.Payments", logs);
        // The discovered plugins are expected to be listed together on one line.
        Assert.Contains("Dalrofen, Sage", logs);

        // The Hangfire dashboard's recurring page lists each registered job id.
        var recurring = await host.Client.GetStringAsync("/hangfire/recurring");
        foreach (var job in new[] { "workflow-job-paymentingestion", "workflow-job-statementgeneration", "einvoicing-counter", "sync-status-push" })
            Assert.Contains(job, recurring);
    }

    [Fact]
    public async Task Diagnostics_export_is_a_zip_with_modules_and_masked_secrets()
    {
        var response = await host.Client.GetAsync("/api/diagnostics/export");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/zip", response.Content.Headers.ContentType?.MediaType);

        using var zip = new ZipArchive(await response.Content.ReadAsStreamAsync());
        // Each zip entry is parsed as JSON: module names here, configuration below.
        using var modules = JsonDocument.Parse(zip.GetEntry("modules.json")!.Open());
        Assert.Contains(modules.RootElement.EnumerateArray(), m => m.GetProperty("Name").GetString() == "Fiscalization");
        using var settings = JsonDocument.Parse(zip.GetEntry("configuration.json")!.Open());
        // The device certificate password is set to a real value in WebAppHost, so "***" shows
        // that the export masks it.
        Assert.Equal("***", settings.RootElement.GetProperty("Fdms:DeviceCertificatePassword").GetString());
    }

    [Fact]
    public async Task Fiscal_receipt_pdf_is_reissued_and_an_unknown_transaction_is_404()
    {
        using (var scope = host.App.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<FiscalizationDbContext>();
            var receipt = Receipt.CreateFiscalInvoice("USD", 1, 7, "INV-7");
            // The serialized receipt is stored with the history row, and TX-7 is the key the PDF
            // endpoint looks up.
            db.FiscalizedTransactionHistories.Add(FiscalizedTransactionHistory.Create(
                "TX-7", "http://127.0.0.1/qr", "ABCD-EFGH", 1, 7, DateOnly.FromDateTime(DateTime.Today), 10m, 1.35m, "", JsonSerializer.Serialize(receipt)));
            await db.SaveChangesAsync();
        }

        var pdf = await host.Client.GetAsync("/api/fiscal-receipts/TX-7/pdf");
        Assert.Equal(HttpStatusCode.OK, pdf.StatusCode);
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType?.MediaType);
        // The first four bytes of a PDF file are its %PDF header.
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(await pdf.Content.ReadAsByteArrayAsync(), 0, 4));

        var missing = await host.Client.GetAsync("/api/fiscal-receipts/no-such-transaction/pdf");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
    }

    [Fact]
    public async Task Operations_hub_passes_progress_and_result_of_a_manual_operation()
    {
        // The hub URL is resolved against the host's base address.
        var connection = new HubConnectionBuilder().WithUrl(new Uri(host.Client.BaseAddress!, "/hubs/operations")).Build();
        var progress = new List<string>();
        var completed = new TaskCompletionSource<OperationResult>();
        // Locked because hub handlers can run on other threads than the test.
        connection.On<string, OperationProgress>(SyncOperationsHub.ProgressMethod, (_, p) => { lock (progress) progress.Add(p.Message); });
        connection.On<string, OperationResult>(SyncOperationsHub.CompletedMethod, (_, r) => completed.TrySetResult(r));
        await connection.StartAsync();
        // The connection joins op-1 before the run starts, so no message for that id is missed.
        await connection.InvokeAsync(nameof(SyncOperationsHub.JoinOperation), "op-1");

        var runner = host.App.Services.GetRequiredService<ManualOperationRunner>();
        // The runner uses the CountToOperation registered by WebAppHost's default constructor,
        // here with three steps.
        var result = await runner.RunAsync("op-1", new CountTo(3));

        Assert.True(result.Success);
        // Waits up to 10 seconds, because the completion message can arrive after RunAsync has
        // returned.
        Assert.Equal("3", (await completed.Task.WaitAsync(TimeSpan.FromSeconds(10))).Summary["steps"]);
        // All three step messages must arrive, in order.
        Assert.Equal(["step 1", "step 2", "step 3"], progress);
        await connection.DisposeAsync();
    }

    [Fact]
    public async Task Status_endpoints_answer_with_live_dependencies()
    {
        using var observability = JsonDocument.Parse(await host.Client.GetStringAsync("/observability"));
        Assert.Equal("calvoria", observability.RootElement.GetProperty("service").GetString());

        // No Soltevik or ERP server listens here, so those checks are unhealthy and the status answers 503.
        var response = await host.Client.PostAsync("/galvitia/status/check", null);
        using var status = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        var dependencies = status.RootElement.GetProperty("dependencies").EnumerateArray()
            .ToDictionary(d => d.GetProperty("name").GetString()!, d => d.GetProperty("status").GetString());
        Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        Assert.Equal("Unhealthy", dependencies["soltevik-api"]);
        // Only the presence of the fdms-config check is asserted, not its status.
        Assert.Contains("fdms-config", dependencies.Keys);
    }

    [Fact]
    public async Task Run_now_on_payment_archival_is_served_by_the_apps_hangfire_server()
    {
        var finished = PaymentWorkflow.Create("ARCHIVE-ME", "{}", "1001", 1m, "USD");
        // A completed workflow last modified seven months ago, which the test expects the archival
        // run to pick up.
        finished.Status = PaymentWorkflowStatus.Completed;
        finished.LastModifiedTimestamp = DateTimeOffset.UtcNow.AddMonths(-7).ToUnixTimeMilliseconds();
        using (var scope = host.App.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IPaymentDbContext>();
            db.PaymentWorkflows.Add(finished);
            await db.SaveChangesAsync();
        }

        // The job carries [Queue("background")]: a server that does not serve that queue never runs it.
        using (var scope = host.App.Services.CreateScope())
            scope.ServiceProvider.GetRequiredService<JobScheduleViewService>().Trigger(
                WorkflowJobsConfigurationKeys.GetHangfireJobId(WorkflowJobType.WorkflowArchival) + WorkflowJobDefaults.WorkflowArchivalPaymentsSuffix);

        long? deleted = null;
        // Polls up to 120 times, 500 ms apart (about one minute), until the workflow has a
        // DeletedTimestamp.
        for (var i = 0; i < 120 && deleted is null; i++)
        {
            await Task.Delay(500);
            using var scope = host.App.Services.CreateScope();
            // A new scope and AsNoTracking make each poll read the database instead of a cached
            // entity.
            deleted = await scope.ServiceProvider.GetRequiredService<IPaymentDbContext>().PaymentWorkflows.AsNoTracking()
                .Where(w => w.Id == finished.Id).Select(w => w.DeletedTimestamp).SingleAsync();
        }
        Assert.NotNull(deleted);
    }

    [Fact]
    public async Task Root_component_routes_a_page_through_the_layout()
    {
        // /status is rendered on the server and must come back inside the app's layout.
        var html = await host.Client.GetStringAsync("/status");
        Assert.Contains("<title>CalvoRia</title>", html);
        Assert.Contains("System Status", html);
        Assert.Contains("_framework/blazor.web.js", html);
    }

    [Fact]
    public async Task Remote_requests_are_refused_unless_allowed()
    {
        var key = SecurityConfigurationKeys.GetFullKey(SecurityConfigurationKeys.AdminUiAllowRemote);
        // A new message is built for each send, because an HttpRequestMessage cannot be sent
        // twice.
        HttpRequestMessage Remote() => new(HttpMethod.Get, "/observability") { Headers = { { WebAppHost.RemoteIpHeader, "203.0.113.7" } } };
        try
        {
            // The header makes the request look remote, so it is refused while remote access is
            // off.
            Assert.Equal(HttpStatusCode.Forbidden, (await host.Client.SendAsync(Remote())).StatusCode);
            // The change takes effect on the next request without a restart.
            host.App.Configuration[key] = "true";
            Assert.Equal(HttpStatusCode.OK, (await host.Client.SendAsync(Remote())).StatusCode);
        }
        finally
        {
            host.App.Configuration[key] = "false";
        }
    }
}

public sealed class FiscalisationOffTests
{
    [Fact]
    public async Task Fiscal_receipt_pdf_is_503_where_fiscalisation_is_off()
    {
        // Its own host, because the shared fixture has fiscalisation on.
        var host = new WebAppHost(fiscalisation: false);
        await host.InitializeAsync();
        try
        {
            var response = await host.Client.GetAsync("/api/fiscal-receipts/any/pdf");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, response.StatusCode);
        }
        finally
        {
            await host.DisposeAsync();
        }
    }
}

public sealed class MqttOnTests
{
    [Fact]
    public async Task With_mqtt_on_the_app_starts_its_subscriber_and_publishes_one_message_per_generated_statement()
    {
        // The broker binary is looked up in two install paths.
        var mosquitto = new[] { "/usr/sbin/mosquitto", "/usr/bin/mosquitto" }.FirstOrDefault(File.Exists);
        Assert.True(mosquitto is not null, "mosquitto is not installed (.ci/run installs it)");
        // Binding to port 0 and stopping again finds a free port for the broker to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var broker = Process.Start(new ProcessStartInfo(mosquitto!, $"-p {port}") { RedirectStandardError = true, RedirectStandardOutput = true })!;
        var lastMonth = DateTime.UtcNow.AddMonths(-1);
        // Two accounts with nonzero balances, so two statements are expected.
        await using var erp = DalrofenErpServer.Build(["--urls", "http://127.0.0.1:0"], new LedgerSeed
        {
            Accounts = [new AccountSeed("100001", "A. Moyo", "USD", 120m), new AccountSeed("100002", "C. Dube", "USD", 75m)],
            BillingPeriods = [new PeriodSeed(lastMonth.Year * 100 + lastMonth.Month, "01")],
        });
        await erp.StartAsync();
        // Positional arguments turn fiscalisation off and add no services. The MQTT and ERP
        // settings follow as command-line arguments.
        var host = new WebAppHost(false, null, "--Mqtt:Enabled=true", "--Mqtt:BrokerHost=127.0.0.1", $"--Mqtt:BrokerPort={port}",
            "--Mqtt:Topics:Payments=soltevik/payments/#", "--ErpSettings:ActiveProvider=Dalrofen", $"--ErpSettings:Dalrofen:GrpcServiceUrl={erp.Urls.First()}");
        try
        {
            using var client = new MqttClientFactory().CreateMqttClient();
            var received = new ConcurrentQueue<Guid>();
            client.ApplicationMessageReceivedAsync += e =>
            {
                using var message = JsonDocument.Parse(e.ApplicationMessage.ConvertPayloadToString());
                received.Enqueue(message.RootElement.GetProperty("workflowId").GetGuid());
                return Task.CompletedTask;
            };
            // Retries the connection up to 100 times, 50 ms apart, while the broker starts. After
            // that, the exception propagates.
            for (var attempt = 0; ; attempt++)
            {
                try { await client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", port).Build()); break; }
                catch (Exception) when (attempt < 100) { await Task.Delay(50); }
            }
            // Subscribes before the host starts, so no statement message can be missed.
            await client.SubscribeAsync("default-tenant.debtors.statements");

            await host.InitializeAsync();
            var subscriber = host.App.Services.GetRequiredService<IMqttSubscriber>();
            using (var scope = host.App.Services.CreateScope())
                scope.ServiceProvider.GetRequiredService<JobScheduleViewService>().Trigger("workflow-job-statementgeneration");

            using var scopeDb = host.App.Services.CreateScope();
            var db = scopeDb.ServiceProvider.GetRequiredService<StatementsDbContext>();
            // Loops until the app's subscriber is connected, at least two messages have arrived
            // and no outbox message is left unprocessed, checking every 100 ms and failing after
            // 30 seconds.
            for (var waited = 0; !subscriber.IsConnected || received.Count < 2 || await db.OutboxMessages.AnyAsync(m => m.ProcessedOnUtcTimestamp == null); waited += 100)
            {
                Assert.True(waited < 30_000, $"subscriber connected: {subscriber.IsConnected}, {received.Count} statement message(s) after 30 s");
                await Task.Delay(100);
            }
            // Both id lists are sorted, so this proves exactly one message per stored statement
            // workflow.
            Assert.Equal(await db.StatementWorkflows.Select(w => w.Id).OrderBy(id => id).ToListAsync(), received.Order());
        }
        finally
        {
            // The broker is killed before the host is disposed.
            broker.Kill();
            await host.DisposeAsync();
        }
    }
}
