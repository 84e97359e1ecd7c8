/*
 * Exercises the fiscalisation module's jobs and services against a FiscalEnv: fiscal day open and
 * close, and fiscalising invoices and credit notes into the SDK's offline queue and delivering
 * them with the outbox job. It also covers receipt PDF reissue, device overview and health
 * reporting, refusal of unresolvable tax lines, and recurring job registration with and without a
 * device certificate. Each private helper opens its own scope, so anything carried between steps
 * lives in the module database, the SDK store or the gateway. Work enqueued through Hangfire runs
 * only when RunEnqueuedAsync drains the inline queue.
 */
using System.Text;
using CalvoRia.Modules.Fiscalization.Application;
using CalvoRia.Modules.Fiscalization.Domain;
using CalvoRia.Modules.Fiscalization.Infrastructure;
using CalvoRia.Modules.Fiscalization.Infrastructure.Repositories;
using CalvoRia.Modules.Fiscalization.Jobs;
using CalvoRia.Modules.Fiscalization.Services;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Monitoring;
using CalvoRia.SharedKernel.Models;
using CalvoRia.SharedKernel.Contracts.Modules;
using ErrorOr;
using Hangfire;
using Hangfire.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Telvonex.FDMS.Contracts;
using Telvonex.FDMS.Contracts.Models.Enums;

namespace Fiscalization.Tests;

public class FiscalizationJobsTests
{
    /// <summary>
    /// Drains whatever the open job enqueued in the same call, so the day is open by the time the
    /// helper returns.
    /// </summary>
    private static async Task OpenDayAsync(FiscalEnv env)
    {
        using var scope = env.Services.CreateScope();
        await env.Get<FiscalDayManagementJob>(scope).OpenFiscalDayAsync();
        await env.RunEnqueuedAsync();
    }

    /// <summary>
    /// A non-null originalId is passed under AdditionalFiscalData["OriginalTransactionId"]; the
    /// credit-note test uses this to tie the refund to its invoice.
    /// </summary>
    private static async Task<ErrorOr<FiscalizationResultDto>> FiscaliseAsync(FiscalEnv env, string id, string? originalId = null)
    {
        using var scope = env.Services.CreateScope();
        var request = new FiscalizationRequestDto { TransactionId = id };
        if (originalId is not null)
            request.AdditionalFiscalData["OriginalTransactionId"] = originalId;
        return await env.Get<IFdmsService>(scope).FiscalizeTransactionAsync(request);
    }

    private static async Task<FiscalizedTransactionHistory> HistoryAsync(FiscalEnv env, string id)
    {
        using var scope = env.Services.CreateScope();
        // The null-forgiving operator assumes a history row exists; the unresolvable-line test
        // calls the repository directly to assert null instead.
        return (await env.Get<IFiscalizationHistoryRepository>(scope).FindByTransactionIdAsync(id))!;
    }

    private static async Task RunOutboxJobAsync(FiscalEnv env)
    {
        using var scope = env.Services.CreateScope();
        await env.Get<OutboxProcessingJob>(scope).ProcessAsync(CancellationToken.None);
    }

    /// <summary>
    /// "ERP-" plus the first 12 hex digits of a new GUID, keeping transactions in the shared static
    /// FakeErp dictionary apart between tests.
    /// </summary>
    private static string NewId() => "ERP-" + Guid.NewGuid().ToString("N")[..12];

    [Fact]
    public async Task FiscaliseInvoiceAndCreditNote_QueuesSignedReceipts_OutboxJobRecordsZimraIds()
    {
        await using var env = await FiscalEnv.StartAsync();
        await OpenDayAsync(env);
        var invoice = NewId();
        // 115 + 20 gives the expected Amount of 135, and VAT 15 + 0 gives 15; WATER carries a
        // rate, while EXEMPT-SVC relies on the configured service tax.
        FiscalEnv.Sale(invoice, ("Water supply", "WATER", 15m, 115m, 15m), ("Connection fee", "EXEMPT-SVC", null, 20m, 0m));

        var result = await FiscaliseAsync(env, invoice);

        Assert.False(result.IsError, string.Join("; ", result.ErrorsOrEmptyList.Select(e => e.Description)));
        var history = await HistoryAsync(env, invoice);
        Assert.Equal(result.Value.GlobalReceiptNumber, history.GlobalReceiptNumber);
        Assert.Equal(135m, history.Amount);
        Assert.Equal(15m, history.VatAmount);
        Assert.Contains("Mapped", history.TaxResolutionSummary);
        // Fiscalising only signs and queues the receipt. Until the outbox job runs there is no
        // ZimraReceiptId, the SDK queue holds one item, and delivery is Pending.
        Assert.Null(history.ZimraReceiptId);
        using (var scope = env.Services.CreateScope())
        {
            Assert.Equal(1, (await env.Get<IFdmsSdk>(scope).OfflineQueue.GetStatusAsync(env.DeviceId)).PendingCount);
            Assert.Equal(FiscalDeliveryState.Pending, (await env.Get<IFdmsService>(scope).GetFiscalDeliveryAsync(invoice)).State);
        }

        // Delivering the queued receipt is what records the ZIMRA receipt id and the fiscal day
        // number on the history row.
        await RunOutboxJobAsync(env);

        history = await HistoryAsync(env, invoice);
        Assert.NotNull(history.ZimraReceiptId);
        Assert.NotNull(history.FiscalDayNo);

        var creditNote = NewId();
        // Negative amount and VAT mark the refund; the expected history Amount is the same -11.50.
        FiscalEnv.Sale(creditNote, ("Water supply refund", "WATER", 15m, -11.50m, -1.50m));
        // Passing the invoice id links the credit note to the invoice, whose receipt id was
        // recorded by the outbox run above.
        var credit = await FiscaliseAsync(env, creditNote, invoice);
        Assert.False(credit.IsError, string.Join("; ", credit.ErrorsOrEmptyList.Select(e => e.Description)));
        await RunOutboxJobAsync(env);

        var creditHistory = await HistoryAsync(env, creditNote);
        Assert.Equal(-11.50m, creditHistory.Amount);
        Assert.NotNull(creditHistory.ZimraReceiptId);
        // Signed as a credit note against the invoice's ZIMRA receipt.
        Assert.Contains($"\"receiptID\":{history.ZimraReceiptId}", creditHistory.SignedReceiptJson);
        // Unlike the invoice, which showed Pending before delivery, the credit note's delivery
        // state is NotApplicable.
        using (var scope = env.Services.CreateScope())
            Assert.Equal(FiscalDeliveryState.NotApplicable, (await env.Get<IFdmsService>(scope).GetFiscalDeliveryAsync(creditNote)).State);
    }

    [Fact]
    public async Task FiscalDayOpenAndCloseJobs_KeepWorkflowRowAndHistory()
    {
        await using var env = await FiscalEnv.StartAsync();
        await OpenDayAsync(env);
        var sale = NewId();
        FiscalEnv.Sale(sale, ("Water supply", "WATER", 15m, 115m, 15m));
        Assert.False((await FiscaliseAsync(env, sale)).IsError);

        using (var scope = env.Services.CreateScope())
        {
            // Closing draws on the same inline queue, so the enqueued work must be drained before
            // the database is checked.
            await env.Get<FiscalDayManagementJob>(scope).CloseFiscalDayAsync();
            await env.RunEnqueuedAsync();
        }

        using (var scope = env.Services.CreateScope())
        {
            var db = env.Get<FiscalizationDbContext>(scope);
            // SingleAsync requires exactly one workflow row, so open and close update the same row
            // rather than adding one.
            var day = await db.FiscalDayWorkflows.SingleAsync();
            Assert.Equal(FiscalDayWorkflowStatus.Closed, day.Status);
            // One sale of 115 with VAT 15 becomes the day totals (1, 115, 15).
            Assert.Equal((1, 115m, 15m), (day.TransactionCount, day.TotalAmount, day.TotalVat));
            // Ordered by timestamp, the history must read exactly Open then Closed.
            var steps = await db.FiscalDayWorkflowHistories.OrderBy(h => h.TimestampMs).Select(h => h.NewStatus).ToListAsync();
            Assert.Equal([FiscalDayWorkflowStatus.Open, FiscalDayWorkflowStatus.Closed], steps);
            // The close flushed the outbox first, so the receipt reached ZIMRA before the day closed.
            Assert.NotNull((await HistoryAsync(env, sale)).ZimraReceiptId);
            // Checks the gateway's own view of the day, not just the module's row.
            var zimra = await env.Get<IFdmsSdk>(scope).FiscalDay.GetStatusAsync(env.DeviceId);
            Assert.Equal(FiscalDayStatus.FiscalDayClosed, zimra.Value!.Status);
        }
    }

    [Fact]
    public async Task OpenJob_RestartsADayClosedOutsideCalvoRia()
    {
        await using var env = await FiscalEnv.StartAsync();
        await OpenDayAsync(env);
        using (var scope = env.Services.CreateScope())
            Assert.True((await env.Get<IFdmsSdk>(scope).FiscalDay.CloseAsync(env.DeviceId)).IsSuccess);

        // The second open must notice the mismatch: history gains a Reconcile step to PendingOpen,
        // and the single row ends Open.
        await OpenDayAsync(env);

        using var check = env.Services.CreateScope();
        var db = env.Get<FiscalizationDbContext>(check);
        Assert.Equal(FiscalDayWorkflowStatus.Open, (await db.FiscalDayWorkflows.SingleAsync()).Status);
        Assert.Contains(await db.FiscalDayWorkflowHistories.ToListAsync(), h => h.Operation == "Reconcile" && h.NewStatus == FiscalDayWorkflowStatus.PendingOpen);
    }

    [Fact]
    public async Task OpenJob_RetryAfterAFailedOpen_OpensTheDay()
    {
        await using var env = await FiscalEnv.StartAsync();
        var state = await Gateway.StateAsync();
        FdmsGateway.Device device;
        // Taking the device out of the gateway's state under its lock makes the next open fail; it
        // is put back under the same lock before the retry.
        lock (state.Gate) state.Devices.Remove(env.DeviceId, out device!);
        // The failure must propagate out of the helper as an InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => OpenDayAsync(env));
        lock (state.Gate) state.Devices[env.DeviceId] = device;

        // SingleAsync below then shows that the retry reused the workflow row left by the failed
        // attempt.
        await OpenDayAsync(env);

        using var scope = env.Services.CreateScope();
        var day = await env.Get<FiscalizationDbContext>(scope).FiscalDayWorkflows.SingleAsync();
        Assert.Equal(FiscalDayWorkflowStatus.Open, day.Status);
        Assert.Equal(FiscalDayStatus.FiscalDayOpened, (await env.Get<IFdmsSdk>(scope).FiscalDay.GetStatusAsync(env.DeviceId)).Value!.Status);
    }

    [Fact]
    public async Task ReceiptPdf_IsReissuedFromTheSignedReceipt_UnknownTransactionIsNotFound()
    {
        await using var env = await FiscalEnv.StartAsync();
        await OpenDayAsync(env);
        var sale = NewId();
        FiscalEnv.Sale(sale, ("Water supply", "WATER", 15m, 115m, 15m), ("Connection fee", "EXEMPT-SVC", null, 20m, 0m));
        var fiscalised = await FiscaliseAsync(env, sale);

        using var scope = env.Services.CreateScope();
        var generator = env.Get<IFiscalReceiptPdfGenerator>(scope);
        // Renders one known sale and one id that was never fiscalised.
        var pdf = await generator.RenderAsync(sale);
        var missing = await generator.RenderAsync("ERP-UNKNOWN");

        Assert.False(pdf.IsError, string.Join("; ", pdf.ErrorsOrEmptyList.Select(e => e.Description)));
        // The file name is built from the receipt's global receipt number.
        Assert.Equal($"fiscal-receipt-{fiscalised.Value.GlobalReceiptNumber}.pdf", pdf.Value.FileName);
        // Latin1 maps each byte to one character, so the binary PDF can be searched as text for
        // its header and an image object.
        var text = Encoding.Latin1.GetString(pdf.Value.Content);
        Assert.StartsWith("%PDF-", text);
        Assert.Contains("/Image", text);
        // An unknown transaction gives a NotFound error rather than an empty document.
        Assert.Equal(ErrorType.NotFound, missing.FirstError.Type);
    }

    [Fact]
    public async Task DeviceOverview_HealthCheck_AndSummaryProvider_ReportTheOpenDay()
    {
        await using var env = await FiscalEnv.StartAsync();
        await OpenDayAsync(env);

        using var scope = env.Services.CreateScope();
        // refreshConfig: true has the overview fetch the device configuration rather than reuse a
        // stored one; the assertion below expects Config to be set.
        var overview = await env.Get<FdmsDeviceOverviewService>(scope).GetAsync(refreshConfig: true);
        // The predicate limits the run to the check named fdms.
        var health = await env.Get<HealthCheckService>(scope).CheckHealthAsync(r => r.Name == "fdms");
        // Single throws unless exactly one summary provider reports WorkflowType FiscalDay.
        var summary = await scope.ServiceProvider.GetServices<IWorkflowSummaryProvider>().Single(p => p.WorkflowType == "FiscalDay").GetAsync();

        Assert.Equal(FiscalDayStatus.FiscalDayOpened, overview.ServerDay!.Status);
        Assert.NotEmpty(overview.RegisteredTaxes);
        Assert.NotNull(overview.Config);
        Assert.Null(overview.ServerUnreachableReason);
        // Nothing was fiscalised, so the SDK queue is empty.
        Assert.Equal(0, overview.Queue.Pending);
        Assert.Equal(HealthStatus.Healthy, health.Entries["fdms"].Status);
        Assert.Equal(true, health.Entries["fdms"].Data["certificate_valid"]);
        Assert.Equal(1, summary.StatusCounts["Open"]);
    }

    [Fact]
    public async Task UnresolvableLine_IsRefused_AndItsServiceCodeIsRecordedForMapping()
    {
        await using var env = await FiscalEnv.StartAsync();
        await OpenDayAsync(env);
        var sale = NewId();
        // EXEMPT-SVC resolves through configuration, but NEW-SVC has neither a rate nor a
        // configured tax.
        FiscalEnv.Sale(sale, ("Connection fee", "EXEMPT-SVC", null, 20m, 0m), ("Unknown service", "NEW-SVC", null, 10m, 0m));

        var result = await FiscaliseAsync(env, sale);

        // One unresolvable line refuses the whole transaction with Fdms.MissingTaxRate. Both codes
        // are still observed, only NEW-SVC is flagged for mapping, and no history row is written.
        Assert.Equal("Fdms.MissingTaxRate", result.FirstError.Code);
        using var scope = env.Services.CreateScope();
        var seen = await env.Get<IServiceTaxObservationRepository>(scope).GetAllAsync();
        Assert.False(seen.Single(o => o.ServiceCode == "EXEMPT-SVC").NeedsMapping);
        Assert.True(seen.Single(o => o.ServiceCode == "NEW-SVC").NeedsMapping);
        Assert.Null(await env.Get<IFiscalizationHistoryRepository>(scope).FindByTransactionIdAsync(sale));
    }

    [Fact]
    public async Task JobRegistrar_SchedulesOpenCloseAndOutboxJobs()
    {
        await using var env = await FiscalEnv.StartAsync();
        var manager = new RecordingRecurringJobs();

        using var scope = env.Services.CreateScope();
        foreach (var registrar in scope.ServiceProvider.GetServices<IRecurringJobRegistrar>())
            registrar.RegisterJobs(manager, env.Get<IConfiguration>(scope));

        // Open daily at 06:00, close daily at 23:00, and process the outbox every minute, each
        // checked by job id against cron and method name.
        Assert.Equal(("0 6 * * *", nameof(FiscalDayManagementJob.OpenFiscalDayAsync)), manager.Jobs["fiscal-day-open"]);
        Assert.Equal(("0 23 * * *", nameof(FiscalDayManagementJob.CloseFiscalDayAsync)), manager.Jobs["fiscal-day-close"]);
        Assert.Equal(("* * * * *", nameof(OutboxProcessingJob.ProcessAsync)), manager.Jobs["fdms-outbox-processing"]);
    }

    [Fact]
    public async Task WithoutItsCertificate_FdmsIsDowngradedToDisabled_AndItsJobsAreRemoved()
    {
        // No ApiUrl or DeviceId is set, and the certificate path points at a file that is never
        // created.
        var dir = Directory.CreateTempSubdirectory("fiscal-").FullName;
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["DataDirectory"] = dir, ["Fdms:IsEnabled"] = "true", ["Fdms:DeviceCertificateFilePath"] = Path.Combine(dir, "missing.pfx"),
        }).Build();
        // Built through the constructor, so no device is registered and the database is not
        // migrated.
        await using var env = new FiscalEnv(dir, 0, config);
        // Pre-seeded with the outbox job so the test can show the registrars remove it, leaving no
        // jobs at all.
        var manager = new RecordingRecurringJobs { Jobs = { ["fdms-outbox-processing"] = ("* * * * *", "ProcessAsync") } };

        using var scope = env.Services.CreateScope();
        foreach (var registrar in scope.ServiceProvider.GetServices<IRecurringJobRegistrar>())
            registrar.RegisterJobs(manager, config);

        Assert.Empty(manager.Jobs);
        // Reported as disabled even though Fdms:IsEnabled is true in the configuration.
        Assert.False(env.Get<IFdmsService>(scope).IsEnabled);
        Assert.Equal(FiscalDeliveryState.NotApplicable, (await env.Get<IFdmsService>(scope).GetFiscalDeliveryAsync("ERP-1")).State);
    }

    /// <summary>
    /// Records cron and method name per recurring job id: AddOrUpdate overwrites, RemoveIfExists
    /// deletes, and Trigger does nothing.
    /// </summary>
    private sealed class RecordingRecurringJobs : IRecurringJobManager
    {
        public Dictionary<string, (string Cron, string Method)> Jobs { get; } = [];
        public void AddOrUpdate(string recurringJobId, Job job, string cronExpression, RecurringJobOptions options) => Jobs[recurringJobId] = (cronExpression, job.Method.Name);
        public void Trigger(string recurringJobId) { }
        public void RemoveIfExists(string recurringJobId) => Jobs.Remove(recurringJobId);
    }
}
