/*
 * Drives the payment jobs end to end. Each test starts its own PayEnv and seeds payments,
 * reversals or settlements on env.Platform. It then runs one job at a time through env.RunAsync or
 * drains queued work with env.RunQueuedAsync, and checks stored rows through env.QueryAsync and
 * the platform's records. The order of job runs in each test matters, because each job only moves
 * forward the work that earlier runs left behind.
 */
using CalvoRia.Modules.Fiscalization.Jobs;
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.Modules.Payments.Features.Payments;
using CalvoRia.Modules.Payments.Jobs;
using CalvoRia.SharedKernel.Extensions;
using Microsoft.EntityFrameworkCore;
using SoltevikPlatform;

namespace Payments.Tests;

public class PaymentsJobsTests
{
    /// <summary>
    /// SingleAsync throws when there is no workflow or more than one for the payment's UniqueNo, so
    /// a duplicate ingestion fails the test here.
    /// </summary>
    private static async Task<PaymentWorkflow> WorkflowAsync(PayEnv env, Payment payment)
        => await env.QueryAsync(db => db.PaymentWorkflows.SingleAsync(w => w.SoltevikPaymentId == payment.UniqueNo));

    [Fact]
    public async Task Payment_is_receipted_in_the_erp_fiscalised_reported_back_and_completed()
    {
        await using var env = await PayEnv.StartAsync(fiscal: true);
        var ledger = await StandIns.LedgerAsync();
        // The ledger comes from StandIns.LedgerAsync and is not created per test. The test
        // therefore checks the change from this starting balance rather than an absolute value.
        var before = ledger.BalanceOf("1001");
        // Eight hex characters from a new GUID keep bill numbers distinct across runs against the
        // same ledger.
        var payment = env.Platform.AddPayment(new NewPayment("BILL-" + Guid.NewGuid().ToString("N")[..8], "1001", 25m, "USD"));
        // More significant digits than a double holds.
        var large = env.Platform.AddPayment(new NewPayment("BILL-" + Guid.NewGuid().ToString("N")[..8], "1001", 12345678901234.56m, "USD"));

        // Ingestion creates the workflows, and RunQueuedAsync then drains the work they queued.
        await env.RunAsync<PaymentIngestionJob>(job => job.ExecuteAsync());
        await env.RunQueuedAsync();
        // The receipt is signed but ZIMRA has not accepted it yet: the workflow waits.
        var waiting = await WorkflowAsync(env, payment);
        // Assert.True carries LastErrorMessage, so a wrong status reports the stored error.
        Assert.True(waiting.Status == PaymentWorkflowStatus.Failed_Fiscalisation, waiting.LastErrorMessage);
        // The outbox job must run before the runner, so that the runner finds the receipt accepted
        // and can complete the workflow.
        await env.RunAsync<OutboxProcessingJob>(job => job.ProcessAsync(CancellationToken.None));
        await env.RunAsync<PaymentWorkflowRunner>(runner => runner.RunPendingAsync());

        var workflow = await WorkflowAsync(env, payment);
        Assert.Equal(PaymentWorkflowStatus.Completed, workflow.Status);
        // Both payments debit account 1001: 25 plus 12345678901234.56 leaves the balance lower by
        // 12345678901259.56.
        Assert.Equal(before - 25m - 12345678901234.56m, ledger.BalanceOf("1001"));
        // The booked amount is compared to the exact decimal, so any rounding of the large amount
        // on its way to the ERP would show here.
        Assert.Equal(12345678901234.56m, (await WorkflowAsync(env, large)).ErpBookedAmount);
        var state = env.Platform.FindPayment(payment.Id)!;
        Assert.Equal(workflow.VerificationCode, state.Fiscal!.VerificationCode);
        // The platform's FiscalKey is expected to be the workflow's Id as a string.
        Assert.Equal(workflow.Id.ToString(), state.FiscalKey);
        Assert.Equal(workflow.ErpTransactionId, state.Posting!.ErpReference);
        // Rows are ordered by TimestampMs, so the expected list also checks the order of the five
        // transitions.
        var history = await env.QueryAsync(db => db.PaymentWorkflowHistories.Where(h => h.PaymentWorkflowId == workflow.Id).OrderBy(h => h.TimestampMs).ToListAsync());
        Assert.Equal(
            [PaymentWorkflowStatus.Received, PaymentWorkflowStatus.ReceiptCreated, PaymentWorkflowStatus.Processing, PaymentWorkflowStatus.Failed_Fiscalisation, PaymentWorkflowStatus.Completed],
            history.Select(h => h.NewStatus));
    }

    [Fact]
    public async Task Fiscal_details_soltevik_already_holds_otherwise_halt_the_payment_as_a_conflict()
    {
        await using var env = await PayEnv.StartAsync(fiscal: true);
        var payment = env.Platform.AddPayment(new NewPayment("BILL-C" + Guid.NewGuid().ToString("N")[..6], "1001", 3m, "USD"));
        // The platform is given fiscal details with a different verification code before
        // ingestion, which sets up the conflict.
        env.Platform.FindPayment(payment.Id)!.Fiscal = new FiscalUpdate(payment.BillNo, "https://qr/other", "OTHER-CODE", payment.Id);

        await env.RunAsync<PaymentIngestionJob>(job => job.ExecuteAsync());
        await env.RunQueuedAsync();
        await env.RunAsync<OutboxProcessingJob>(job => job.ProcessAsync(CancellationToken.None));
        await env.RunAsync<PaymentWorkflowRunner>(runner => runner.RunPendingAsync());
        // The runner runs twice, and the single conflict history row asserted below shows that a
        // second pass does not record the halt again.
        await env.RunAsync<PaymentWorkflowRunner>(runner => runner.RunPendingAsync());

        var workflow = await WorkflowAsync(env, payment);
        Assert.Equal(PaymentWorkflowStatus.Failed_FiscalizationConflict, workflow.Status);
        // The platform keeps its own code, so the conflicting details are not written over it.
        Assert.Equal("OTHER-CODE", env.Platform.FindPayment(payment.Id)!.Fiscal!.VerificationCode);
        Assert.Equal(1, await env.QueryAsync(db => db.PaymentWorkflowHistories.CountAsync(h => h.PaymentWorkflowId == workflow.Id && h.NewStatus == PaymentWorkflowStatus.Failed_FiscalizationConflict)));
    }

    [Fact]
    public async Task Payment_the_erp_refuses_fails_with_an_error_log_and_is_reported_to_soltevik()
    {
        await using var env = await PayEnv.StartAsync();
        // This account is one the ERP refuses, as the "refused" text in the error log confirms.
        var payment = env.Platform.AddPayment(new NewPayment("BILL-X", "9999", 10m, "USD"));

        await env.RunAsync<PaymentIngestionJob>(job => job.ExecuteAsync());
        await env.RunQueuedAsync();
        await env.RunAsync<PaymentWorkflowRunner>(runner => runner.RunPendingAsync());

        var workflow = await WorkflowAsync(env, payment);
        Assert.Equal(PaymentWorkflowStatus.ErpCreationFailed, workflow.Status);
        // The workflow records five retries, yet SingleAsync below requires exactly one error log
        // row for it.
        Assert.Equal(5, workflow.RetryCount);
        var log = await env.QueryAsync(db => db.WorkflowErrorLogs.SingleAsync(l => l.WorkflowId == workflow.Id));
        Assert.Contains("refused", log.FullErrorMessage);
        // The failure reported to the platform carries the Permanent category, compared as its int
        // value.
        Assert.Equal((int)CalvoRia.SharedKernel.Models.SoltevikErpFailureCategory.Permanent, env.Platform.FindPayment(payment.Id)!.Failures.Single().Category);
    }

    [Fact]
    public async Task Reversal_that_arrives_before_its_payment_is_applied_once_the_payment_is_ingested()
    {
        await using var env = await PayEnv.StartAsync();
        var payment = env.Platform.AddPayment(new NewPayment("BILL-R", "1001", 5m, "USD"));
        env.Platform.AddReversal(new NewReversal(payment.Id, "Chargeback", "Card holder disputed"));

        // This first reversal run finds no workflow for the payment, because ingestion has not yet
        // run.
        await env.RunAsync<PaymentReversalIngestionJob>(job => job.ExecuteAsync());
        await env.RunAsync<PaymentIngestionJob>(job => job.ExecuteAsync());
        // The outbox posts the ingested payment to the ERP at once, before the next reversal ingestion.
        await env.RunQueuedAsync();
        // The second reversal run finds the ingested workflow and applies the reversal that was
        // held.
        await env.RunAsync<PaymentReversalIngestionJob>(job => job.ExecuteAsync());

        var workflow = await WorkflowAsync(env, payment);
        // The workflow ends Reversed with no ERP transaction id, even though the outbox had posted
        // it.
        Assert.Equal((PaymentWorkflowStatus.Reversed, null), (workflow.Status, workflow.ErpTransactionId));
        Assert.Equal(("Chargeback", "Card holder disputed"), (workflow.ReversalCategory, workflow.ReversalReason));
    }

    [Fact]
    public async Task Currency_rate_sync_stages_the_erp_rates()
    {
        await using var env = await PayEnv.StartAsync();

        await env.RunAsync<CurrencyRateSyncJob>(job => job.ExecuteAsync());

        Assert.Contains(env.Platform.Rates, r => r.Key.Currency == "ZWG" && r.Value == 26.5m);
    }

    [Fact]
    public async Task Processor_settlement_sync_posts_mapped_settlements_and_skips_unmapped_ones()
    {
        // Mappings are configured only for USD, so the ZWG settlement has none.
        await using var env = await PayEnv.StartAsync(settings: new()
        {
            ["ProcessorSettlementSync:Mappings:USD:BankGl"] = "1000",
            ["ProcessorSettlementSync:Mappings:USD:CommissionGl"] = "6100",
            ["ProcessorSettlementSync:Mappings:USD:ClearingGl"] = "1090",
            ["ProcessorSettlementSync:Mappings:USD:NetIncomeCode"] = "BANK",
            ["ProcessorSettlementSync:Mappings:USD:FeeIncomeCode"] = "COMM",
        });
        // A gross of 100 minus a fee of 2.5 gives the net of 97.5 checked below. The account
        // number is masked to six asterisks plus its last four digits.
        var usd = env.Platform.AddSettlement(new NewSettlement("Stanbic", "STB", "USD", 100m, 2.5m, CreditedAccountNumber: "0123456789"));
        var zwg = env.Platform.AddSettlement(new NewSettlement("IPS", "IPS", "ZWG", 500m, 5m));

        await env.RunAsync<ProcessorSettlementSyncJob>(job => job.ExecuteAsync());

        var postings = await env.QueryAsync(db => db.ProcessorSettlementPostings.ToDictionaryAsync(p => p.SettlementId));
        Assert.Equal(ProcessorSettlementPostingStatus.Posted, postings[usd.Id].Status);
        Assert.Equal(97.5m, postings[usd.Id].NetAmount);
        // The fee is posted separately and gets its own ERP reference.
        Assert.NotNull(postings[usd.Id].FeeErpReference);
        Assert.Equal("******6789", postings[usd.Id].CreditedAccountMasked);
        Assert.Equal((ProcessorSettlementPostingStatus.Skipped, "NoMapping"), (postings[zwg.Id].Status, postings[zwg.Id].SkipReason));
    }

    [Fact]
    public async Task Archival_soft_deletes_old_finished_workflows_and_purges_long_deleted_ones()
    {
        await using var env = await PayEnv.StartAsync();
        var now = DateTimeOffset.UtcNow;
        // Timestamps are set in Unix milliseconds to backdate workflows without waiting.
        PaymentWorkflow Make(string id, PaymentWorkflowStatus status, DateTimeOffset touched, DateTimeOffset? deleted = null)
        {
            var w = PaymentWorkflow.Create(id, "{}", "1001", 1m, "USD");
            w.Status = status;
            w.LastModifiedTimestamp = touched.ToUnixTimeMilliseconds();
            w.DeletedTimestamp = deleted?.ToUnixTimeMilliseconds();
            return w;
        }

        // OLD is finished and seven months old, so it is soft-deleted. RECENT is one month old and
        // stays. STUCK is old but in a failed state, so it stays. EXPIRED was soft-deleted seven
        // months ago, so it is purged.
        var old = Make("OLD", PaymentWorkflowStatus.Completed, now.AddMonths(-7));
        var recent = Make("RECENT", PaymentWorkflowStatus.Completed, now.AddMonths(-1));
        var stuck = Make("STUCK", PaymentWorkflowStatus.ErpCreationFailed, now.AddMonths(-8));
        var expired = Make("EXPIRED", PaymentWorkflowStatus.Completed, now.AddMonths(-14), deleted: now.AddMonths(-7));
        await env.QueryAsync(db =>
        {
            db.PaymentWorkflows.AddRange(old, recent, stuck, expired);
            // A history row for EXPIRED lets the test check that purging also removes the
            // workflow's history.
            db.PaymentWorkflowHistories.Add(new PaymentWorkflowHistory { PaymentWorkflowId = expired.Id, Message = "done", JobName = "t", NewStatus = PaymentWorkflowStatus.Completed });
            return db.SaveChangesAsync();
        });

        await env.RunAsync<PaymentArchivalJob>(job => job.ExecuteAsync());

        var left = await env.QueryAsync(db => db.PaymentWorkflows.ToDictionaryAsync(w => w.SoltevikPaymentId, w => w.DeletedTimestamp));
        // Order() sorts the keys so the comparison does not depend on query order.
        Assert.Equal(["OLD", "RECENT", "STUCK"], left.Keys.Order());
        Assert.NotNull(left["OLD"]);
        Assert.Null(left["RECENT"]);
        Assert.Null(left["STUCK"]);
        Assert.Equal(0, await env.QueryAsync(db => db.PaymentWorkflowHistories.CountAsync(h => h.PaymentWorkflowId == expired.Id)));
    }
}
