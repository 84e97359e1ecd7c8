/*
 * Holds the string constants for the e-invoicing module's settings: colon-separated configuration
 * key paths, the identifiers of its four scheduled jobs, and a default platform URL. Grouping them
 * keeps every lookup of the same setting on the same key.
 */
namespace CalvoRia.Modules.EInvoicing.Configuration;

public static class EInvoicingConfigurationKeys
{
    /// <summary>
    /// This flag sits under "Modules:", not under SectionName, so binding the EInvoicing section
    /// does not pick it up.
    /// </summary>
    public const string ModuleEnabled = "Modules:EInvoicing:Enabled";
    /// <summary>
    /// This is the prefix shared by the keys from BaseUrl to TimeoutSeconds.
    /// </summary>
    public const string SectionName = "EInvoicing";

    public const string BaseUrl = "EInvoicing:BaseUrl";
    public const string ApiToken = "EInvoicing:ApiToken";
    public const string CompanyId = "EInvoicing:CompanyId";
    public const string CompanyName = "EInvoicing:CompanyName";
    public const string LinkedAtUtc = "EInvoicing:LinkedAtUtc";
    public const string TimeoutSeconds = "EInvoicing:TimeoutSeconds";

    /// <summary>
    /// Each job has an Enabled flag and a CronExpression under its own "WorkflowJobs:" subsection.
    /// </summary>
    public const string MasterDataJobEnabled = "WorkflowJobs:EInvoicingMasterData:Enabled";
    public const string MasterDataJobCron = "WorkflowJobs:EInvoicingMasterData:CronExpression";
    public const string StandingJobEnabled = "WorkflowJobs:EInvoicingStanding:Enabled";
    public const string StandingJobCron = "WorkflowJobs:EInvoicingStanding:CronExpression";
    public const string CounterJobEnabled = "WorkflowJobs:EInvoicingCounter:Enabled";
    public const string CounterJobCron = "WorkflowJobs:EInvoicingCounter:CronExpression";
    public const string ReconciliationJobEnabled = "WorkflowJobs:EInvoicingReconciliation:Enabled";
    public const string ReconciliationJobCron = "WorkflowJobs:EInvoicingReconciliation:CronExpression";

    /// <summary>
    /// These are bare job identifiers, not configuration paths.
    /// </summary>
    public const string MasterDataJobId = "einvoicing-master-data";
    public const string ReconciliationJobId = "einvoicing-reconciliation";
    public const string CounterJobId = "einvoicing-counter";
    public const string StandingJobId = "einvoicing-standing";

    /// <summary>
    /// This is a value to fall back on, not a key path.
    /// </summary>
    public const string DefaultBaseUrl = "https://api.einvoicing-platform.example/api";
}
