namespace CalvoRia.SharedKernel.Configuration.Jobs;

/// <summary>
/// Enum representing all workflow job types for type-safe job configuration.
/// </summary>
public enum WorkflowJobType
{
    /// <summary>
    /// Payment ingestion job that fetches new payments from Soltevik.
    /// </summary>
    PaymentIngestion = 0,
    
    /// <summary>
    /// Payment reversal ingestion job that fetches new payment reversals from Soltevik.
    /// </summary>
    PaymentReversalIngestion = 1,
    
    /// <summary>
    /// Payment processor job that fiscalizes and posts payments to ERP.
    /// </summary>
    PaymentProcessor = 2,
    
    /// <summary>
    /// Fiscal day management job that opens/closes fiscal days and submits data to ZIMRA.
    /// </summary>
    FiscalDayManagement = 3,
    
    /// <summary>
    /// Statement generation job that creates customer statements.
    /// </summary>
    StatementGeneration = 4,
    
    /// <summary>
    /// Statement distribution job that delivers statements via configured channels.
    /// </summary>
    StatementDistribution = 5,
    
    /// <summary>
    /// Workflow archival job that archives old completed/failed workflows.
    /// </summary>
    WorkflowArchival = 6,

    // Names the statement jobs use for the same job types.
    StatementMonthlyGeneration = StatementGeneration,
    StatementDistributionArchival = WorkflowArchival
}
