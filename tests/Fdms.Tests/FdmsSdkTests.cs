/*
 * Drives the fiscal device SDK end to end against one gateway fixture that every test in the class
 * shares. Each test provisions its own device number (101 to 107) so that per-device state on the
 * shared gateway does not mix between tests. It then builds an SdkHost aimed at the fixture's base
 * URL, registers the device and exercises one area: device set-up, the fiscal day, receipts, the
 * offline queue, the outbox or health. Results are checked through IsSuccess or IsFailure, with
 * Errors supplying the assertion message, and the one test that changes fixture-wide state
 * restores it in a finally block.
 */
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Builders;
using Telvonex.FDMS.Contracts.Configuration;
using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Enums;
using Telvonex.FDMS.Contracts.Operations;
using Telvonex.FDMS.Contracts.Results;

namespace Fdms.Tests;

public sealed class FdmsSdkTests(GatewayFixture gateway) : IClassFixture<GatewayFixture>
{
    /// <summary>
    /// Builds a fiscal invoice with one line of two units at the given price, tax id 3 at 15% and
    /// code C, then calculated taxes and a cash payment. The invoice number is what later lookups
    /// match on, such as FindByInvoiceNoAsync and the outbox JSON check.
    /// </summary>
    private static Action<IReceiptBuilder> Sale(string invoiceNo, decimal price = 57.50m) => b => b
        .ForFiscalInvoice().WithCurrency("USD").WithInvoiceNo(invoiceNo)
        .AddLine(l => l.ForSale("Widget").WithQuantity(2).WithPrice(price).WithTaxId(3).WithTaxPercent(15m).WithTaxCode("C").WithHsCode("84713000"))
        .WithCalculatedTaxes().WithCashPayment();

    /// <summary>
    /// Joins each error as "Code: Message", separated by commas, so a failing Assert.True shows why
    /// the call failed.
    /// </summary>
    private static string Errors<T>(Result<T> r) => string.Join(", ", r.Errors.Select(e => $"{e.Code}: {e.Message}"));

    [Fact]
    public async Task Device_verify_register_config_status_renew_and_certificates()
    {
        var device = gateway.Provision(101);
        await using var host = new SdkHost(gateway.BaseUrl);
        var sdk = host.Sdk;

        // Taxpayer verification happens before registration, using the provisioned activation key
        // and serial number.
        var taxpayer = await sdk.Device.VerifyTaxpayerAsync(101, device.ActivationKey, device.SerialNo);
        Assert.True(taxpayer.IsSuccess, Errors(taxpayer));
        Assert.Equal("2000000001", taxpayer.Value.TaxpayerTin);

        // A wrong activation key must be refused, and the gateway's DEV02 code must appear in the
        // first error's message.
        var refused = await sdk.Device.RegisterAsync(101, "WRONG", device.SerialNo);
        Assert.True(refused.IsFailure);
        Assert.Contains("DEV02", refused.Errors[0].Message);

        // With openDay false the device is left with no open day, which is why the status check
        // below expects FiscalDayClosed.
        await host.RegisterAsync(device, openDay: false);
        var cert = host.Certificates[101];
        // The registered certificate must be issued by the fixture's CA, and its subject must
        // carry the device's serial and id.
        Assert.Equal(gateway.State.Ca.Subject, cert.Issuer);
        Assert.Contains("CN=ZIMRA-SN-101-0000000101", cert.Subject);

        var cached = await sdk.Device.GetCachedConfigAsync(101);
        Assert.NotNull(cached);
        Assert.Equal("Test Taxpayer", cached.Taxpayer.Name);

        var status = await sdk.Device.GetStatusAsync(101);
        Assert.True(status.IsSuccess, Errors(status));
        Assert.Equal(FiscalDayStatus.FiscalDayClosed, status.Value.FiscalDayStatus);

        // Comparing the thumbprint of the renewed PEM with the one from registration proves that a
        // new certificate was issued.
        var renewal = await sdk.Device.RenewCertificateAsync(101, device.SerialNo);
        Assert.True(renewal.IsSuccess, Errors(renewal));
        Assert.NotEqual(cert.Thumbprint, X509Certificate2.CreateFromPem(renewal.Value.CertificatePem).Thumbprint);

        var validity = await sdk.Device.CheckCertificateValidityAsync(101);
        Assert.True(validity.IsSuccess && validity.Value.IsValid, Errors(validity));

        var server = await sdk.Device.GetServerCertificateAsync();
        Assert.True(server.IsSuccess, Errors(server));
        // The gateway serves two server certificates. A request for the unknown thumbprint "00FF"
        // must fail.
        Assert.Equal(2, server.Value.Certificates.Count);
        Assert.True((await sdk.Device.GetServerCertificateAsync("00FF")).IsFailure);
    }

    [Fact]
    public async Task Fiscal_day_open_reconcile_close_and_reopen()
    {
        var device = gateway.Provision(102);
        // Each client gets a fresh handler, and the close polls first after 11 s.
        await using var host = new SdkHost(gateway.BaseUrl, overrides: s => s
            .AddSingleton(new ResilienceOptions { HandlerLifetimeMinutes = 0 })
            .AddSingleton(new CloseDayPollingOptions { InitialDelay = TimeSpan.FromSeconds(11) }));
        await host.RegisterAsync(device, openDay: false);
        var sdk = host.Sdk;

        var opened = await sdk.FiscalDay.OpenAsync(102);
        Assert.True(opened.IsSuccess, Errors(opened));
        // A device's first fiscal day is number 1. The reopen after the close below expects number
        // 2.
        Assert.Equal(1, opened.Value.FiscalDayNo);
        Assert.True((await sdk.FiscalDay.OpenAsync(102)).IsFailure); // FISC01: the day is already open
        // The status reports the day's recorded opening time, not the start of today.
        var openStatus = (await sdk.FiscalDay.GetStatusAsync(102)).Value;
        Assert.Equal(opened.Value.OpenedAt, openStatus.OpenedAt!.Value, TimeSpan.FromMinutes(1));

        // One submitted receipt gives the reconcile something to compare, and it must come back in
        // sync.
        Assert.True((await sdk.Receipts.SubmitAsync(102, Sale("D-1"))).IsSuccess);
        var reconcile = await sdk.FiscalDay.ReconcileAsync(102);
        Assert.True(reconcile.IsSuccess && reconcile.Value.IsInSync, Errors(reconcile));

        // The status calls made while the close waits retire the close's handler; its client
        // still polls through it afterwards.
        var closing = sdk.FiscalDay.CloseAsync(102);
        // Polls the status every 100 ms until the close completes or the day leaves
        // FiscalDayOpened. With the 11 s initial delay this keeps creating clients for the whole
        // wait.
        while (!closing.IsCompleted && (await sdk.FiscalDay.GetStatusAsync(102)).Value.Status == FiscalDayStatus.FiscalDayOpened)
            await Task.Delay(100);
        var closed = await closing;
        Assert.True(closed.IsSuccess, Errors(closed));
        Assert.Equal(1, closed.Value.FiscalDayNo);
        // ClosePending false means the close was confirmed within the polling rather than left
        // outstanding.
        Assert.False(closed.Value.ClosePending);

        var status = await sdk.FiscalDay.GetStatusAsync(102);
        Assert.Equal(FiscalDayStatus.FiscalDayClosed, status.Value.Status);
        Assert.Equal(2, (await sdk.FiscalDay.OpenAsync(102)).Value.FiscalDayNo);
    }

    [Fact]
    public async Task Close_day_is_refused_when_a_fiscalised_receipt_never_reached_the_gateway()
    {
        var device = gateway.Provision(107);
        await using var host = new SdkHost(gateway.BaseUrl);
        // The receipts below need the device's day open, so openDay keeps its default here.
        await host.RegisterAsync(device);
        // C-1 reaches the gateway. C-2 is only fiscalised locally and never submitted, so the
        // gateway's count falls one short of the device's.
        Assert.True((await host.Sdk.Receipts.SubmitAsync(107, Sale("C-1"))).IsSuccess);
        Assert.True((await host.Sdk.Receipts.FiscalizeInvoiceAsync(107, Sale("C-2"))).IsSuccess);

        var closed = await host.Sdk.FiscalDay.CloseAsync(107);
        Assert.True(closed.IsFailure);
        // The refusal is reported as CLOSE_FAILED with the gateway's processingError in the
        // metadata, and the day's status becomes FiscalDayCloseFailed.
        Assert.Equal("CLOSE_FAILED", closed.Errors[0].Code);
        Assert.Equal("MissingReceipts", closed.Errors[0].Metadata!["processingError"]);
        Assert.Equal(FiscalDayStatus.FiscalDayCloseFailed, (await host.Sdk.FiscalDay.GetStatusAsync(107)).Value.Status);
    }

    [Fact]
    public async Task Receipts_fiscalize_submit_notes_batch_and_refusals()
    {
        var device = gateway.Provision(103);
        await using var host = new SdkHost(gateway.BaseUrl);
        await host.RegisterAsync(device);
        var sdk = host.Sdk;

        var invoice = await sdk.Receipts.FiscalizeInvoiceAsync(103, Sale("R-1"));
        Assert.True(invoice.IsSuccess, Errors(invoice));
        // The counter starts at 1 on a fresh day. The QR URL embeds the device id zero-padded to
        // ten digits.
        Assert.Equal(1, invoice.Value.ReceiptCounter);
        Assert.StartsWith("https://receipts.test/qr/0000000103", invoice.Value.QrCodeUrl);
        // Fiscalising and submitting are separate steps here, so the signed receipt from
        // FiscalizeInvoiceAsync is sent unchanged.
        var submitted = await sdk.Receipts.SubmitFiscalizedAsync(103, invoice.Value.Receipt);
        Assert.True(submitted.IsSuccess, Errors(submitted));
        Assert.Equal(ReceiptValidationSeverity.None, submitted.Value.ValidationSeverity);

        // The second receipt is chained to the first one's hash; the gateway checks chain and signature (RCPT020).
        var second = await sdk.Receipts.SubmitAsync(103, Sale("R-2", 20m));
        Assert.True(second.IsSuccess, Errors(second));
        Assert.Empty(second.Value.ValidationIssues);
        // Counter 2 confirms the chaining to receipt 1 that the comment above describes.
        Assert.Equal(2, second.Value.ReceiptCounter);

        // Refers to the submitted receipt as global number 1 on fiscal day 1, matching the
        // OriginalReceiptReference passed to each note builder.
        var original = new CreditDebitNote { ReceiptId = submitted.Value.ReceiptId, DeviceId = 103, ReceiptGlobalNo = 1, FiscalDayNo = 1 };
        var credit = await sdk.Receipts.FiscalizeCreditNoteAsync(103, b => b
            .ForCreditNote(new OriginalReceiptReference(submitted.Value.ReceiptId, 103, 1, 1), "Returned").WithCurrency("USD").WithInvoiceNo("CN-1")
            .AddLine(l => l.ForSale("Widget").WithQuantity(1).WithPrice(-57.50m).WithTaxId(3).WithTaxPercent(15m).WithTaxCode("C").WithHsCode("84713000"))
            .WithCalculatedTaxes().WithCashPayment(), original);
        Assert.True(credit.IsSuccess, Errors(credit));
        Assert.Equal(ReceiptType.CreditNote, credit.Value.Receipt.ReceiptType);
        Assert.True((await sdk.Receipts.SubmitFiscalizedAsync(103, credit.Value.Receipt)).IsSuccess);
        var debit = await sdk.Receipts.FiscalizeDebitNoteAsync(103, b => b
            .ForDebitNote(new OriginalReceiptReference(submitted.Value.ReceiptId, 103, 1, 1), "Price correction").WithCurrency("USD").WithInvoiceNo("DN-1")
            .AddLine(l => l.ForSale("Widget").WithQuantity(1).WithPrice(5m).WithTaxId(3).WithTaxPercent(15m).WithTaxCode("C").WithHsCode("84713000"))
            .WithCalculatedTaxes().WithCashPayment(), original);
        Assert.True(debit.IsSuccess, Errors(debit));
        // Counter 4 because the credit note took 3. Notes share the invoice counter.
        Assert.Equal(4, debit.Value.ReceiptCounter);

        // Unbalanced payments are refused locally with RCPT039, a rate the device does not have is refused too.
        var unbalanced = await sdk.Receipts.ValidateAsync(103, b => b.ForFiscalInvoice().WithCurrency("USD").WithInvoiceNo("R-X")
            .AddLine(l => l.ForSale("Widget").WithQuantity(1).WithPrice(10m).WithTaxId(3).WithTaxPercent(15m).WithTaxCode("C").WithHsCode("84713000"))
            .WithCalculatedTaxes().AddPayment(MoneyType.Cash, 7m));
        Assert.True(unbalanced.IsFailure);
        Assert.Contains(unbalanced.Errors, e => e.Code == "VALIDATION_ReceiptTotal" && e.Message.Contains("RCPT039"));
        var wrongTax = await sdk.Receipts.ValidateAsync(103, b => b.ForFiscalInvoice().WithCurrency("USD").WithInvoiceNo("R-Y")
            .AddLine(l => l.ForSale("Widget").WithQuantity(1).WithPrice(10m).WithTaxPercent(9m).WithTaxCode("C").WithHsCode("84713000"))
            .WithCalculatedTaxes().WithCashPayment());
        // Only failure is asserted for the wrong rate, not a particular error code.
        Assert.True(wrongTax.IsFailure);
        Assert.True((await sdk.Receipts.ValidateAsync(103, Sale("R-Z"))).IsSuccess);

        // The file is base64 of a small JSON header for fiscal day 1 and must end Completed.
        var batch = await sdk.Receipts.SubmitBatchAsync(103, 1, Convert.ToBase64String("{\"header\":{\"fiscalDayNo\":1}}"u8.ToArray()));
        Assert.True(batch.IsSuccess, Errors(batch));
        var batchStatus = await sdk.Receipts.GetBatchStatusAsync(103, batch.Value.BatchId);
        Assert.Equal(BatchStatus.Completed, batchStatus.Value.Status);
        // A file that is not base64 is still accepted as a batch, since badFile.Value is read, but
        // its status ends Failed.
        var badFile = await sdk.Receipts.SubmitBatchAsync(103, 1, "not-base64!");
        Assert.Equal(BatchStatus.Failed, (await sdk.Receipts.GetBatchStatusAsync(103, badFile.Value.BatchId)).Value.Status);
    }

    [Fact]
    public async Task Offline_queue_operations_and_hosted_processor_drain()
    {
        var device = gateway.Provision(104);
        // The hosted processor is enabled with a 200 ms interval, but it runs only once started
        // explicitly below.
        await using var host = new SdkHost(gateway.BaseUrl, o => { o.RunHostedProcessor = true; o.ProcessingInterval = TimeSpan.FromMilliseconds(200); });
        await host.RegisterAsync(device);
        var queue = host.Sdk.OfflineQueue;

        var kept = await queue.EnqueueAsync(104, Sale("Q-1"));
        var dropped = await queue.EnqueueAsync(104, Sale("Q-2"));
        Assert.True(kept.IsSuccess && dropped.IsSuccess);
        Assert.Equal(2, (await queue.GetPendingAsync(104)).Count);
        Assert.Equal(2, (await queue.GetStatusAsync(104)).PendingCount);
        // Removing Q-2 leaves only Q-1 for the processor. RetryAsync on Q-1 reports one receipt
        // affected.
        Assert.True(await queue.RemoveAsync(dropped.Value.ReceiptId));
        Assert.Equal(1, await queue.RetryAsync(kept.Value.ReceiptId));

        // The hosted OfflineQueueProcessor signs the queued receipt and drains it to the gateway.
        var hosted = host.Services.GetServices<IHostedService>().ToList();
        // The processor must be the only hosted service, so hosted[0] is it.
        Assert.Single(hosted);
        await hosted[0].StartAsync(CancellationToken.None);
        try
        {
            ReceiptDeliveryStatus? delivery = null;
            // Waits up to 100 tries of 100 ms, about 10 s, for global number 1 to reach Submitted.
            for (var i = 0; i < 100 && delivery?.State != ReceiptDeliveryState.Submitted; i++)
            {
                await Task.Delay(100);
                delivery = await queue.GetDeliveryStatusAsync(104, 1);
            }
            Assert.Equal(ReceiptDeliveryState.Submitted, delivery?.State);
            Assert.NotNull(delivery!.ZimraReceiptId);
        }
        finally
        {
            await hosted[0].StopAsync(CancellationToken.None);
        }

        var found = await queue.FindByInvoiceNoAsync(104, "Q-1");
        // The drained receipt kept global number 1, and the gateway's reconcile count agrees.
        Assert.Equal(1, found?.ReservedGlobalNo);
        Assert.Equal(1, (await queue.GetStatusAsync(104)).CompletedCount);
        Assert.Equal(1, (await host.Sdk.FiscalDay.ReconcileAsync(104)).Value.ServerCount);

        // A receipt queued an hour ago and claimed just now is being worked on, not stale.
        var store = host.Services.GetRequiredService<IFdmsStateStore>();
        var late = (await store.GetOfflineReceiptAsync((await queue.EnqueueAsync(104, Sale("Q-3"))).Value.ReceiptId))!;
        // CreatedAt is pushed back an hour and saved before the claim. The zero reset count then
        // shows that the 5 minute staleness is measured from the claim, not from creation.
        late.CreatedAt = DateTime.UtcNow.AddHours(-1);
        await store.SaveOfflineReceiptAsync(late);
        Assert.True(await store.TryClaimOfflineReceiptAsync(late.Id));
        Assert.Equal(0, await store.ResetStaleProcessingReceiptsAsync(TimeSpan.FromMinutes(5)));
    }

    [Fact]
    public async Task Outbox_submits_with_callback_then_retries_and_fails_when_gateway_is_down()
    {
        var device = gateway.Provision(105);
        // Records the outbox callbacks so that submission and permanent failure can be asserted.
        var handler = new RecordingHandler();
        await using var host = new SdkHost(gateway.BaseUrl, handler: handler);
        await host.RegisterAsync(device);
        var sdk = host.Sdk;

        var first = await sdk.Receipts.FiscalizeInvoiceAsync(105, Sale("O-1"));
        Assert.True((await sdk.OfflineQueue.EnqueueFiscalizedAsync(105, first.Value.Receipt)).IsSuccess);
        await Task.Delay(5); // the due-time query compares with SQLite's 'now', which has millisecond precision
        var run = await sdk.Outbox.ProcessNextAsync();
        // The whole result record is compared, so every count must match for one entry handled
        // successfully.
        Assert.Equal(new OutboxProcessResult(1, 1, 0), run.Value);
        Assert.Contains("O-1", Assert.Single(handler.Submitted).ReceiptJson);

        var second = await sdk.Receipts.FiscalizeInvoiceAsync(105, Sale("O-2"));
        var queued = await sdk.OfflineQueue.EnqueueFiscalizedAsync(105, second.Value.Receipt);
        // Availability belongs to the shared fixture, so the finally block must restore it or the
        // other tests would see a down gateway.
        gateway.State.Available = false;
        try
        {
            // Each of the five rounds fails the one entry, and RetryAsync makes it due again.
            // After the fifth round the entry is Failed with RetryCount 5, and the handler has
            // been told once.
            for (var attempt = 1; attempt <= 5; attempt++)
            {
                await Task.Delay(5);
                Assert.Equal(new OutboxProcessResult(1, 0, 1), (await sdk.Outbox.ProcessAllAsync()).Value);
                await sdk.OfflineQueue.RetryAsync(queued.Value.ReceiptId); // make the scheduled retry due now
            }
        }
        finally
        {
            gateway.State.Available = true;
        }

        var failed = Assert.Single(await sdk.Outbox.GetFailedAsync());
        Assert.Equal(OutboxEntryStatus.Failed, failed.Status);
        Assert.Equal(5, failed.RetryCount);
        Assert.Contains("unavailable", failed.FailureReason);
        Assert.Single(handler.Failed);
    }

    [Fact]
    public async Task Health_ping_and_server_check()
    {
        var device = gateway.Provision(106);
        await using var host = new SdkHost(gateway.BaseUrl);
        Assert.True((await host.Sdk.Health.PingAsync(106)).IsFailure); // no certificate yet
        await host.RegisterAsync(device, openDay: false);

        var ping = await host.Sdk.Health.PingAsync(106);
        Assert.True(ping.IsSuccess, Errors(ping));
        Assert.True(ping.Value.IsOnline);
        // The reported server time must fall within one minute either side of local time.
        Assert.InRange(ping.Value.ServerTime, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));

        var server = await host.Sdk.Health.CheckServerAsync();
        Assert.True(server.Value.IsAvailable);
        Assert.Equal(HealthStatus.Healthy, server.Value.HealthStatus);
    }

    /// <summary>
    /// Keeps every entry passed to each callback in order, so tests can check how many arrived and
    /// what they held.
    /// </summary>
    private sealed class RecordingHandler : IOutboxEventHandler
    {
        public readonly List<OutboxEntry> Submitted = [], Failed = [];
        public Task OnSubmittedAsync(OutboxEntry entry, CancellationToken ct = default) { Submitted.Add(entry); return Task.CompletedTask; }
        public Task OnPermanentFailureAsync(OutboxEntry entry, string reason, CancellationToken ct = default) { Failed.Add(entry); return Task.CompletedTask; }
    }
}
