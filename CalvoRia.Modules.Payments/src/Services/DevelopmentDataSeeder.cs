/*
 * Each call to SeedAsync first applies any pending migrations, whatever the environment, and only
 * then decides whether to seed. The sample is a single workflow, forced to Completed with a
 * receipt id and a Soltevik update mark, plus one matching history row. Both are written in one
 * save.
 */
using CalvoRia.Modules.Payments.Domain;
using CalvoRia.Modules.Payments.Infrastructure;
using CalvoRia.SharedKernel.Contracts.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace CalvoRia.Modules.Payments.Services;

/// <summary>
/// Brings payments.db to the latest migration; in Development an empty store also gets one completed sample
/// workflow with its history, so the monitoring pages have something to show.
/// </summary>
public sealed class DevelopmentDataSeeder(PaymentsDbContext dbContext, IConfiguration configuration, ILogger<DevelopmentDataSeeder> logger)
    : IDataSeeder
{
    public async Task SeedAsync(CancellationToken cancellationToken = default)
    {
        await dbContext.Database.MigrateAsync(cancellationToken);

        // ASPNETCORE_ENVIRONMENT wins when both keys are set. With neither set, environment is
        // null, the comparison fails and nothing is seeded.
        var environment = configuration["ASPNETCORE_ENVIRONMENT"] ?? configuration["DOTNET_ENVIRONMENT"];
        // Any existing workflow, sample or real, stops the seed, so it runs at most once per empty
        // store.
        if (!string.Equals(environment, "Development", StringComparison.OrdinalIgnoreCase)
            || await dbContext.PaymentWorkflows.AnyAsync(cancellationToken))
            return;

        var workflow = PaymentWorkflow.Create("DEV-SAMPLE-0001",
            $$"""{"Id":"{{Guid.NewGuid()}}","BillNo":"DEV-BILL-0001","UniqueNo":"DEV-SAMPLE-0001"}""", "1001", 10m, "USD");
        workflow.Status = PaymentWorkflowStatus.Completed;
        workflow.ErpTransactionId = "DEV-RECEIPT-0001";
        workflow.MarkSoltevikUpdated();
        dbContext.PaymentWorkflows.Add(workflow);
        dbContext.PaymentWorkflowHistories.Add(new PaymentWorkflowHistory
        {
            PaymentWorkflowId = workflow.Id,
            Timestamp = DateTimeOffset.UtcNow,
            JobName = nameof(DevelopmentDataSeeder),
            Message = "Development sample payment.",
            NewStatus = PaymentWorkflowStatus.Completed
        });
        // One SaveChangesAsync writes the workflow and its history row together, so neither is
        // stored without the other.
        await dbContext.SaveChangesAsync(cancellationToken);
        logger.LogInformation("Seeded a sample payment workflow for development");
    }
}
