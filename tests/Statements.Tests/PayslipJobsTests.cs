using System.Text;
using System.Text.Json;
using CalvoRia.Modules.Payslips.Domain;
using CalvoRia.Modules.Payslips.Infrastructure;
using CalvoRia.Modules.Payslips.Jobs;
using CalvoRia.Modules.Payslips.Services;
using CalvoRia.SharedKernel.Contracts.Infrastructure;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Statements.Tests;

/// <summary>
/// Payslip data is sealed with DPAPI behind an OperatingSystem.IsWindows() check that the project keeps; off Windows
/// every write of payslip data throws, so these tests follow each job to the result the code gives here.
/// </summary>
public sealed class PayslipJobsTests
{
    private static readonly (int Year, int Month) Period = (StEnv.LastMonth.Year, StEnv.LastMonth.Month);

    [Fact]
    public async Task Generation_job_pulls_the_erp_payslip_but_sealing_it_stops_the_save_off_windows()
    {
        await using var env = await StEnv.StartAsync();

        // Assert.ThrowsAsync matches the exact exception type, so the platform error has to arrive
        // wrapped in DbUpdateException from the save; GetBaseException then unwraps it to the
        // PlatformNotSupportedException below.
        var ex = await Assert.ThrowsAsync<DbUpdateException>(() => env.RunAsync<PayslipGenerationJob>(j => j.ExecuteAsync()));

        Assert.IsType<PlatformNotSupportedException>(ex.GetBaseException());
        Assert.Contains("Windows DPAPI", ex.GetBaseException().Message);
        // The failed save leaves no workflow row behind.
        Assert.Equal(0, await env.Db<PayslipsDbContext, int>(db => db.PayslipWorkflows.CountAsync()));
    }

    [Fact]
    public async Task Single_employee_job_for_an_employee_the_erp_does_not_know_fails_with_the_handlers_count()
    {
        await using var env = await StEnv.StartAsync();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            env.RunAsync<PayslipGenerationSingleJob>(j => j.ExecuteAsync(999, Period.Year, Period.Month)));

        Assert.Equal("Payslip generation failed: Failed to generate 1 of 1 payslips", ex.Message);
        Assert.Equal(0, await env.Db<PayslipsDbContext, int>(db => db.PayslipWorkflows.CountAsync()));
    }

    /// <summary>A row as stored before sealing: plaintext payslip JSON, written around the cipher.</summary>
    private static async Task<Guid> LegacyRowAsync(StEnv env, string status, string? json, DateTimeOffset lastAttempt)
    {
        // Create returns an ErrorOr, and .Value takes the success case for these fixed inputs; the
        // row is first saved through EF so that all its other columns hold valid values.
        var workflow = PayslipWorkflow.Create("501", "T. Sibanda", Period.Year, Period.Month).Value;
        return await env.Db<PayslipsDbContext, Guid>(async db =>
        {
            db.PayslipWorkflows.Add(workflow);
            await db.SaveChangesAsync();
            // The raw SQL bypasses the entity's methods and any value conversion, so the status
            // and the JSON are stored exactly as given, plaintext or prefixed. ExecuteSqlAsync
            // turns the interpolated values into parameters, and the last-attempt time is written
            // as Unix milliseconds.
            await db.Database.ExecuteSqlAsync($"""UPDATE "PayslipWorkflows" SET "Status" = {status}, "PayslipDataJson" = {json}, "LastAttemptedAtTimestamp" = {lastAttempt.ToUnixTimeMilliseconds()} WHERE "Id" = {workflow.Id}""");
            return workflow.Id;
        });
    }

    private static async Task<string> ErpPayslipJsonAsync(StEnv env)
    {
        using var scope = env.Services.CreateScope();
        // Employee 501's payslip comes from the module's own service, so the stored JSON matches
        // what a generation run would have fetched.
        var payslip = await scope.ServiceProvider.GetRequiredService<IPayslipService>().GetPayslipAsync("501", Period.Year, Period.Month);
        // The payslip is serialized with camel-case property names, which is the shape these tests
        // give the stored column.
        return JsonSerializer.Serialize(payslip.Value, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
    }

    [Fact]
    public async Task Distribution_job_renders_the_pdf_and_with_the_placeholder_email_service_ends_in_manual_review()
    {
        // Collects every recipient and attachment that reaches the email service, across all the
        // runs below.
        var sent = new List<(string To, byte[] Pdf)>();
        await using var env = await StEnv.StartAsync(extra: (s, _) =>
        {
            // This reads the last IEmailService registration before the new one is added.
            // ImplementationType! requires that registration to name a type rather than a factory.
            var placeholder = s.Last(d => d.ServiceType == typeof(IEmailService)).ImplementationType!; // the module's UnavailableEmailService
            // The earlier registration's type is built with ActivatorUtilities from the same
            // scope. RecordingEmail delegates to it, and because this scoped registration is added
            // last, it wins when IEmailService is resolved.
            s.AddScoped<IEmailService>(sp => new RecordingEmail((IEmailService)ActivatorUtilities.CreateInstance(sp, placeholder), sent));
        });
        // The row starts ready for distribution and holds plaintext JSON, so the job can read it
        // without DPAPI and gets as far as rendering and sending.
        var id = await LegacyRowAsync(env, "ReadyForDistribution", await ErpPayslipJsonAsync(env), DateTimeOffset.UtcNow);

        // Each failed send raises RetryCount by one. After runs 1 and 2 the row is
        // Failed_Distribution and is picked up again; run 3 moves it to ManualReviewRequired.
        for (var run = 1; run <= 3; run++)
        {
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => env.RunAsync<PayslipDistributionJob>(j => j.ExecuteAsync()));
            Assert.Equal("Payslip distribution failed: Failed to distribute 1 of 1 payslips", ex.Message);
            var row = await env.Db<PayslipsDbContext, PayslipWorkflow>(db => db.PayslipWorkflows.SingleAsync());
            Assert.Contains("Email send failed for 501: Payslip email distribution is not configured.", row.LastErrorMessage);
            Assert.Equal((run, run < 3 ? PayslipWorkflowStatus.Failed_Distribution : PayslipWorkflowStatus.ManualReviewRequired), (row.RetryCount, row.Status));
        }
        // A row in manual review is not selected again, so this run ends without throwing and
        // sends nothing; the count of 3 below confirms it.
        await env.RunAsync<PayslipDistributionJob>(j => j.ExecuteAsync()); // nothing left to send

        Assert.Equal(3, sent.Count);
        var (to, pdf) = sent[0];
        Assert.Equal("t.sibanda@example.org", to);
        // Every PDF file begins with the %PDF- header; Latin-1 keeps each byte as one character.
        Assert.StartsWith("%PDF-", Encoding.Latin1.GetString(pdf));
        var page = PageContent(pdf);
        Assert.Contains("(Employee: T. Sibanda) Tj", page);
        Assert.Contains("(Basic salary) Tj", page);
        Assert.Contains("(PAYE) Tj", page);
        // The net pay of 1,275.00 is the seeded basic salary of 1500 less PAYE of 225, which shows
        // the PDF was built from the payslip stored in the row.
        Assert.Contains("(Net Pay: 1,275.00) Tj", page);
        var history = await env.Db<PayslipsDbContext, List<PayslipWorkflowHistory>>(db => db.PayslipWorkflowHistories.Where(h => h.PayslipWorkflowId == id).ToListAsync());
        // The three failed runs leave four error entries in this row's history.
        Assert.Equal(4, history.Count(h => h.IsError));
        // No history message contains '@', so the recipient's address is not written into history.
        Assert.DoesNotContain(history, h => h.Message.Contains('@'));
    }

    [Fact]
    public async Task Distribution_of_a_row_sealed_on_windows_records_that_it_cannot_be_read_here()
    {
        await using var env = await StEnv.StartAsync();
        // The row carries the sealed form's dpapi1: prefix, so the distribution job tries to
        // unseal it and cannot on this platform.
        await LegacyRowAsync(env, "ReadyForDistribution", "dpapi1:" + Convert.ToBase64String(new byte[32]), DateTimeOffset.UtcNow);

        await Assert.ThrowsAsync<InvalidOperationException>(() => env.RunAsync<PayslipDistributionJob>(j => j.ExecuteAsync()));

        var row = await env.Db<PayslipsDbContext, PayslipWorkflow>(db => db.PayslipWorkflows.SingleAsync());
        // A single failure leaves the row in Failed_Distribution with RetryCount 1; manual review
        // comes only after the third failure.
        Assert.Equal((PayslipWorkflowStatus.Failed_Distribution, 1), (row.Status, row.RetryCount));
        Assert.Contains("could not be decrypted on this server", row.LastErrorMessage);
    }

    [Fact]
    public async Task Purge_job_clears_old_completed_rows_data_and_compacts_the_file()
    {
        await using var env = await StEnv.StartAsync();
        // Completed 31 days ago, which is one day past the 30-day retention window named in the
        // purge message.
        var old = await LegacyRowAsync(env, "Completed", await ErpPayslipJsonAsync(env), DateTimeOffset.UtcNow.AddDays(-31));

        await env.RunAsync<PayslipDataPurgeJob>(j => j.ExecuteAsync());

        var row = await env.Db<PayslipsDbContext, PayslipWorkflow>(db => db.PayslipWorkflows.SingleAsync());
        // The status stays Completed; the purge clears only the payslip data.
        Assert.Equal((PayslipWorkflowStatus.Completed, null), (row.Status, row.PayslipDataJson));
        Assert.Single(await env.Db<PayslipsDbContext, List<PayslipWorkflowHistory>>(db => db.PayslipWorkflowHistories.Where(h => h.JobName == "PayslipDataPurge").ToListAsync()),
            h => h.PayslipWorkflowId == old && h.Message == "Payslip data cleared after the 30-day retention window");
        // A freelist_count of 0 means SQLite has no free pages left after the purge, so the file
        // was compacted. SqlQueryRaw<long> needs the scalar column aliased as Value.
        Assert.Equal(0, await env.Db<PayslipsDbContext, long>(db => db.Database.SqlQueryRaw<long>("SELECT freelist_count AS Value FROM pragma_freelist_count").SingleAsync()));
    }

    [Fact]
    public async Task Purge_job_clears_due_rows_then_stops_at_sealing_a_recent_plaintext_row_off_windows()
    {
        await using var env = await StEnv.StartAsync();
        var json = await ErpPayslipJsonAsync(env);
        // The 40-day-old row is due for clearing, while the 1-day-old row below is inside the
        // window.
        var old = await LegacyRowAsync(env, "Completed", json, DateTimeOffset.UtcNow.AddDays(-40));
        var recent = await LegacyRowAsync(env, "Completed", json, DateTimeOffset.UtcNow.AddDays(-1));

        // After clearing the due row, the job tries to seal the recent row's plaintext, and that
        // save throws on this platform.
        var ex = await Assert.ThrowsAsync<DbUpdateException>(() => env.RunAsync<PayslipDataPurgeJob>(j => j.ExecuteAsync()));

        Assert.IsType<PlatformNotSupportedException>(ex.GetBaseException());
        var rows = await env.Db<PayslipsDbContext, List<PayslipWorkflow>>(db => db.PayslipWorkflows.ToListAsync());
        // The old row's clearing was already committed before the exception, so the due rows are
        // saved in a separate step that comes first.
        Assert.Null(rows.Single(r => r.Id == old).PayslipDataJson);
        Assert.Equal(json, rows.Single(r => r.Id == recent).PayslipDataJson);
    }

    /// <summary>The page's drawing operators: the PDF streams that inflate to text operators.</summary>
    private static string PageContent(byte[] pdf)
    {
        // Latin-1 maps each byte to exactly one char, so string indexes equal byte offsets into
        // pdf.
        var raw = Encoding.Latin1.GetString(pdf);
        var text = new StringBuilder();
        // Each stream dictionary ends with >> followed by the stream keyword; the loop visits
        // every such marker in turn.
        for (var at = raw.IndexOf(">>\nstream\n", StringComparison.Ordinal); at >= 0; at = raw.IndexOf(">>\nstream\n", at + 1, StringComparison.Ordinal))
        {
            // Streams that are not zlib data throw InvalidDataException while inflating and are
            // skipped.
            try
            {
                // The dictionary runs from the nearest << before the marker up to the marker, and
                // its /Length entry gives the stream's compressed byte count.
                var dict = raw[raw.LastIndexOf("<<", at, StringComparison.Ordinal)..at];
                var length = int.Parse(System.Text.RegularExpressions.Regex.Match(dict, @"/Length (\d+)").Groups[1].Value);
                // at + 10 skips the 10-character marker to reach the first data byte; ZLibStream
                // expects the zlib header that Flate-compressed PDF streams carry.
                using var inflate = new System.IO.Compression.ZLibStream(new MemoryStream(pdf, at + 10, length), System.IO.Compression.CompressionMode.Decompress);
                var content = new StreamReader(inflate, Encoding.Latin1).ReadToEnd();
                // Only streams containing the Tj text operator are kept, so other inflated streams
                // such as fonts are left out.
                if (content.Contains(" Tj")) text.Append(content);
            }
            catch (InvalidDataException) { }
        }
        return text.ToString();
    }

    /// <summary>Keeps what the distribution hands over, then answers as the module's placeholder service does.</summary>
    private sealed class RecordingEmail(IEmailService placeholder, List<(string To, byte[] Pdf)> sent) : IEmailService
    {
        public Task<ErrorOr<Success>> SendPayslipEmailAsync(string toEmail, byte[] pdfAttachment, string employeeName, int periodYear, int periodMonth, CancellationToken cancellationToken = default)
        {
            // The call is recorded before delegating, so a send that the placeholder then fails
            // still counts.
            sent.Add((toEmail, pdfAttachment));
            return placeholder.SendPayslipEmailAsync(toEmail, pdfAttachment, employeeName, periodYear, periodMonth, cancellationToken);
        }
    }
}
