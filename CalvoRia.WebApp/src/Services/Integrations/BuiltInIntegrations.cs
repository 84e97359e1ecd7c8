/*
 * Builds a fixed catalogue of integration descriptors as static properties and gathers them into
 * one list at the end. Each descriptor joins three things: the flows it runs, keyed by job ids;
 * the capabilities it provides, tagged to count either while its ERP is the active one or once it
 * is connected; and the UI panels and health-check names the page uses. The helpers above the
 * descriptors make those flows and provisions. ERP job ids come from the same key builder the
 * Hangfire registrations use. Planned or coming-soon entries list PlannedFlows instead of Flows.
 */
using CalvoRia.Modules.EInvoicing;
using CalvoRia.Modules.Payslips;
using CalvoRia.SharedKernel.Configuration.Jobs;
using CalvoRia.SharedKernel.Contracts.Scheduling;
using CalvoRia.WebApp.Components.Features.Integrations;
using CalvoRia.WebApp.Services.Features;
using CalvoRia.WebApp.Services.Scheduling;
namespace CalvoRia.WebApp.Services.Integrations;
/// <summary>
/// The catalogue of integrations the product ships with.
/// </summary>
public static class BuiltInIntegrations
{
    /// <summary>
    /// The job ids of the workflows, assembled from the same segments the
    /// Hangfire registrations key on (<see cref="WorkflowJobsConfigurationKeys"/>),
    /// so each step here carries the real job's settings rather than a guess.
    /// </summary>
    private static string WorkflowJobId(WorkflowJobType type)
        => WorkflowJobsConfigurationKeys.GetHangfireJobId(type);

    /// <summary>
    /// A schedule the engine owns, which no tenant can switch off or re-time,
    /// so the page presents it as a fixed part of the product.
    /// </summary>
    private static ScheduledJobDefinition Managed(string jobId, string name, string summary, string cron)
        => new()
        {
            JobId = jobId,
            DisplayName = name,
            Summary = summary,
            Group = ScheduleGroup.Automation,
            CronKey = string.Empty,
            DefaultCron = cron,
            EnabledWhen = [],
            CanToggle = false,
            ToggleNote = "Managed by the engine.",
        };

    /// <summary>
    /// An offering that exists only while the ERP is in play.
    /// </summary>
    private static CapabilityProvision ActiveErp(Capability capability, string how)
        => new(capability, ProvisionCondition.WhenActiveErp, how);

    /// <summary>
    /// An offering that exists only once the integration is configured.
    /// </summary>
    private static CapabilityProvision Connected(Capability capability, string how)
        => new(capability, ProvisionCondition.WhenConnected, how);

    /// <summary>
    /// Both ERPs share the receipt and statement flows, and the payslip flow is appended only when
    /// payslips is true. Dalrofen gets three flows and Sage Pastel two, because the empty array
    /// spreads to nothing.
    /// </summary>
    private static IReadOnlyList<IntegrationFlow> ErpFlows(string erpName, bool payslips) => [
        new()
        {
            // Receipts flow out to the ERP under the payment processor's workflow job id, and
            // statements flow in under the catalogue's statement job id. Both ERP descriptors
            // therefore point at the same two jobs. Only the name text and the optional payslip
            // entry, which the spread appends last, set them apart.
            JobId = WorkflowJobId(WorkflowJobType.PaymentProcessor),
            Name = $"Receipts to {erpName}",
            Direction = FlowDirection.OutOfEngine,
        },
        new()
        {
            JobId = ScheduledJobCatalog.StatementGeneration.JobId,
            Name = $"Statements from {erpName}",
            Direction = FlowDirection.IntoEngine,
        },
        .. payslips ? [PayslipFlow(erpName)] : Array.Empty<IntegrationFlow>(),
    ];

    /// <summary>
    /// Unlike the two shared flows, this one uses a literal job id and brings its own ModuleName
    /// and the Payslips module's Definition. So the payslip step shows that module's schedule
    /// settings, not ones looked up from the workflow keys.
    /// </summary>
    private static IntegrationFlow PayslipFlow(string erpName) => new()
    {
        JobId = "payslip-generation",
        Name = $"Payslips from {erpName}",
        Direction = FlowDirection.IntoEngine,
        ModuleName = "Payslips",
        Definition = PayslipsScheduledJobs.Generation,
    };

    /// <summary>
    /// ErpProvider, not Id, is what activation compares, case-insensitively, with the configured
    /// ERP provider. Every offering here is ActiveErp, so it counts only while Dalrofen is the ERP in
    /// play. PayslipSource appears only here, matching payslips: true.
    /// </summary>
    public static IntegrationDescriptor Dalrofen { get; } = new()
    {
        Id = "dalrofen",
        Name = "Dalrofen",
        Category = IntegrationCategory.Erp,
        Kind = "ERP · via the Dalrofen gRPC bridge",
        Description = "Receipts are posted to Dalrofen and statements read from it through the Dalrofen gRPC bridge on this server.",
        Icon = "hard-drives",
        NavOrder = 10,
        ErpProvider = "Dalrofen",
        Flows = ErpFlows("Dalrofen", payslips: true),
        // The offers the product licenses, which the dashboard trades in and this
        // passage makes concrete, so the Integrations page shows their state too.
        Provides =
        [
            ActiveErp(Capability.Receipting, "Receipts for incoming payments, through the bridge"),
            ActiveErp(Capability.StatementSource, "Monthly statements per account and currency"),
            ActiveErp(Capability.AccountBalances, "Debtor balances for Soltevik's account sync"),
            ActiveErp(Capability.ExchangeRates, "Exchange rates (procur) for Soltevik"),
            ActiveErp(Capability.PayslipSource, "Payroll from Dalrofen HRS"),
        ],
        SettingsCategories = ["ERP"],
        ConnectionComponent = typeof(ErpConnectionPanel),
        HealthChecks = [IntegrationHealthChecks.Erp],
        SettingsComponent = typeof(ErpSettingsPanel),
    };

    /// <summary>
    /// ErpProvider is "Sage", not the Name or Id. That string is what Activation compares,
    /// case-insensitively, with the configured provider, so a configured value of "sage" also
    /// matches. With payslips set to false, ErpFlows gives two flows. This ERP offers
    /// CounterLedger, which the other ERP lacks, and has no PayslipSource. It shares
    /// ErpSettingsPanel and the "erp-provider" health-check name, and ErpStatusProvider.Sage() uses
    /// the same "sage-pastel" id.
    /// </summary>
    public static IntegrationDescriptor SagePastel { get; } = new()
    {
        Id = "sage-pastel",
        Name = "Sage Pastel",
        Category = IntegrationCategory.Erp,
        Kind = "ERP · via the Sage Pastel Bridge",
        Description = "Receipts are posted to Sage Evolution and statements read from it through the Sage Pastel Bridge service.",
        Icon = "plugs-connected",
        NavOrder = 20,
        ErpProvider = "Sage",
        Flows = ErpFlows("Sage Pastel", payslips: false),
        // Receipting, statements, debtor balances and exchange rates all go
        // through the bridge.
        Provides =
        [
            ActiveErp(Capability.Receipting, "Receipts for incoming payments, through the Sage Pastel Bridge"),
            ActiveErp(Capability.StatementSource, "Statements per account and currency"),
            ActiveErp(Capability.AccountBalances, "Debtor balances for Soltevik's account sync"),
            ActiveErp(Capability.ExchangeRates, "Evolution's exchange rates for Soltevik"),
            ActiveErp(Capability.CounterLedger, "Debtors, services, standing and postings for the e-invoicing counters"),
        ],
        SettingsCategories = ["ERP"],
        ConnectionComponent = typeof(SageConnectionPanel),
        // The bridge's own health surfaces through the generic provider check.
        HealthChecks = [IntegrationHealthChecks.Erp],
        SettingsComponent = typeof(ErpSettingsPanel),
    };

    public static IntegrationDescriptor Soltevik { get; } = new()
    {
        Id = "soltevik",
        Name = "Soltevik",
        Category = IntegrationCategory.Service,
        Kind = "Payments and online bills",
        Description = "Payments come in from Soltevik; statements, balances and exchange rates go out to it.",
        Icon = "credit-card",
        NavOrder = 10,
        // Payments is the module behind receiving; the same switch governs both.
        ModuleName = "Payments",
        Flows =
        [
            new IntegrationFlow
            {
                // Only the two ingestion flows derive their ids through WorkflowJobId. Statement
                // distribution uses an IntegrationJobIds constant, and the other ids are literal
                // strings.
                JobId = WorkflowJobId(WorkflowJobType.PaymentIngestion),
                Name = "Payments",
                Direction = FlowDirection.IntoEngine,
            },
            new IntegrationFlow
            {
                JobId = WorkflowJobId(WorkflowJobType.PaymentReversalIngestion),
                Name = "Payment reversals",
                Direction = FlowDirection.IntoEngine,
            },
            new IntegrationFlow
            {
                JobId = "processor-settlement-sync",
                Name = "Settlements",
                Direction = FlowDirection.IntoEngine,
            },
            new IntegrationFlow
            {
                JobId = IntegrationJobIds.StatementDistributionSoltevik,
                Name = "Statements",
                Direction = FlowDirection.OutOfEngine,
            },
            new IntegrationFlow
            {
                JobId = "account-sync",
                Name = "Account balances",
                Direction = FlowDirection.OutOfEngine,
            },
            new IntegrationFlow
            {
                JobId = "currency-rate-sync",
                Name = "Exchange rates",
                Direction = FlowDirection.OutOfEngine,
            },
            new IntegrationFlow
            {
                JobId = "sync-status-push",
                Name = "Engine status",
                Direction = FlowDirection.OutOfEngine,
                Managed = true,
            },
            new IntegrationFlow
            {
                JobId = "tenant-config-refresh",
                Name = "Tenant settings",
                Direction = FlowDirection.IntoEngine,
                Managed = true,
                Definition = Managed(
                    "tenant-config-refresh",
                    "Tenant Config Refresh",
                    "Refreshes this council's Soltevik tenant: short code and capabilities.",
                    "0 */6 * * *"),
            },
        ],
        // A payment made online reaches the council through Soltevik's REST API,
        // and statements can be delivered there as bills for the payer.
        Provides =
        [
            Connected(Capability.PaymentIntake, "Payments made online, fetched every few minutes"),
            Connected(Capability.StatementChannel, "Statements as online bills"),
        ],
        SettingsCategories = ["Soltevik", "Soltevik Sync"],
        ConnectionComponent = typeof(SoltevikConnectionPanel),
        HealthChecks = [IntegrationHealthChecks.Soltevik],
        SettingsComponent = typeof(SoltevikSettingsPanel),
    };

    /// <summary>
    /// ComingSoon with no Flows at all. Its four steps are PlannedFlows, described by cron text, an
    /// event trigger or both. Worked example: "0 8 2 * *" means 08:00 on the 2nd of each month, and
    /// "0 9 20 * *" means 09:00 on the 20th. The receipt SMS has a null cron and only an event
    /// trigger. It has just an OverviewComponent, with no settings, connection panel or health
    /// checks.
    /// </summary>
    public static IntegrationDescriptor TelvonexConnect { get; } = new()
    {
        Id = "telvonex-connect",
        Name = "Telvonex Connect",
        Category = IntegrationCategory.Service,
        Kind = "SMS and email",
        Description = "SMS and email to account holders: statements, receipts and reminders.",
        Stage = IntegrationStage.ComingSoon,
        Icon = "chat-circle",
        NavOrder = 20,
        PlannedFlows =
        [
            new PlannedFlow(
                "Statement SMS",
                "Short message with balance and a link",
                FlowDirection.OutOfEngine,
                "0 8 2 * *",
                EventTrigger: null,
                TriggerNote: "a day after statements generate",
                Requires: "Accounts with a mobile number"),
            new PlannedFlow(
                "Statement email",
                "PDF statement attached",
                FlowDirection.OutOfEngine,
                "0 8 2 * *",
                EventTrigger: null,
                TriggerNote: null,
                Requires: "Accounts with an email address"),
            new PlannedFlow(
                "Payment receipt SMS",
                "Confirmation once the ERP receipts a payment",
                FlowDirection.OutOfEngine,
                CronExpression: null,
                EventTrigger: "When a payment is receipted",
                TriggerNote: "event, not a schedule",
                Requires: "The payer"),
            new PlannedFlow(
                "Balance reminder",
                "Nudge before the due date",
                FlowDirection.OutOfEngine,
                "0 9 20 * *",
                EventTrigger: null,
                TriggerNote: "only accounts still owing",
                Requires: "Accounts with a mobile number"),
        ],
        Provides =
        [
            Connected(Capability.StatementChannel, "Statements by SMS and email"),
            Connected(Capability.EmailDelivery, "Email to account holders and employees"),
        ],
        OverviewComponent = typeof(TelvonexConnectPlannedPanel),
    };

    /// <summary>
    /// Every flow here carries ModuleName "EInvoicing" and a Definition taken from that module's
    /// scheduled jobs. Master data and standing go out; counter payments and reconciliation come
    /// in. No HealthChecks are listed. EInvoicingStatusProvider, registered under the same
    /// "e-invoicing" id, judges the link by whether an API token is stored.
    /// </summary>
    public static IntegrationDescriptor EInvoicing { get; } = new()
    {
        Id = "e-invoicing",
        Name = "E-Invoicing",
        Category = IntegrationCategory.Service,
        Kind = "Telvonex e-invoicing counters",
        Description = "Links this council to the Telvonex e-invoicing platform, whose counters take and fiscalise payments.",
        Icon = "storefront",
        NavOrder = 30,
        ModuleName = "EInvoicing",
        Flows =
        [
            new IntegrationFlow
            {
                // The job id literals sit beside the module's own definitions, so each pair must
                // name the same job for the page to show that job's settings under this step.
                JobId = "einvoicing-master-data",
                Name = "Master data",
                Direction = FlowDirection.OutOfEngine,
                ModuleName = "EInvoicing",
                Definition = EInvoicingScheduledJobs.MasterData,
            },
            new IntegrationFlow
            {
                JobId = "einvoicing-standing",
                Name = "Account standing",
                Direction = FlowDirection.OutOfEngine,
                ModuleName = "EInvoicing",
                Definition = EInvoicingScheduledJobs.Standing,
            },
            new IntegrationFlow
            {
                JobId = "einvoicing-counter",
                Name = "Counter payments",
                Direction = FlowDirection.IntoEngine,
                ModuleName = "EInvoicing",
                Definition = EInvoicingScheduledJobs.Counter,
            },
            new IntegrationFlow
            {
                JobId = "einvoicing-reconciliation",
                Name = "Counter reconciliation",
                Direction = FlowDirection.IntoEngine,
                ModuleName = "EInvoicing",
                Definition = EInvoicingScheduledJobs.Reconciliation,
            },
        ],
        Provides = [Connected(Capability.CounterLink, "This council linked to the e-invoicing platform's counters")],
        OverviewComponent = typeof(EInvoicingSupplyPanel),
        ConnectionComponent = typeof(EInvoicingLinkPanel),
    };

    /// <summary>
    /// All three flows go out of the engine. FdmsStatusProvider answers for this Id, and
    /// FiscalCloud.Replaces names it as the entry that planned descriptor takes over. Its single
    /// Connected offering is Fiscalisation, the same capability FiscalCloud lists.
    /// </summary>
    public static IntegrationDescriptor ZimraFdms { get; } = new()
    {
        Id = "zimra-fdms",
        Name = "ZIMRA FDMS",
        Category = IntegrationCategory.Service,
        Kind = "Fiscalisation · ZIMRA Fiscal Device Management System",
        Description = "Receipts are fiscalised with ZIMRA through this server's fiscal device, which opens and closes the fiscal day.",
        Icon = "receipt",
        NavOrder = 40,
        Flows =
        [
            new IntegrationFlow
            {
                // Opening and closing the fiscal day are plain flows. The outbox step is Managed,
                // with cron "* * * * *", which fires every minute, so tenants cannot switch it off
                // or re-time it.
                JobId = "fiscal-day-open",
                Name = "Fiscal day open",
                Direction = FlowDirection.OutOfEngine,
            },
            new IntegrationFlow
            {
                JobId = "fiscal-day-close",
                Name = "Fiscal day close",
                Direction = FlowDirection.OutOfEngine,
            },
            new IntegrationFlow
            {
                JobId = "fdms-outbox-processing",
                Name = "Fiscal receipts",
                Direction = FlowDirection.OutOfEngine,
                Managed = true,
                Definition = Managed(
                    "fdms-outbox-processing",
                    "FDMS Outbox Processing",
                    "Submits queued fiscal documents to ZIMRA.",
                    "* * * * *"),
            },
        ],
        Provides = [Connected(Capability.Fiscalisation, "Receipts fiscalised through this server's fiscal device")],
        SettingsCategories = ["FDMS"],
        OverviewComponent = typeof(FdmsDevicePanel),
        ConnectionComponent = typeof(FdmsConnectionPanel),
        HealthChecks = [IntegrationHealthChecks.Fdms],
        SettingsComponent = typeof(FdmsSettingsPanel),
    };

    /// <summary>
    /// Planned, with only PlannedFlows, and none of them has a cron expression; each is triggered
    /// by an event or is one-off. Replaces holds the direct fiscalisation descriptor's Id as a
    /// string, so renaming that Id means changing this value too. Both descriptors provide
    /// Capability.Fiscalisation.
    /// </summary>
    public static IntegrationDescriptor FiscalCloud { get; } = new()
    {
        // Planned, not buildable: nothing of it is built yet, but the
        // destination is settled, so it is listed now.
        Id = "fiscal-cloud",
        Name = "Fiscal Cloud",
        Category = IntegrationCategory.Service,
        Kind = "Telvonex fiscal management · device licensing and zero-config devices",
        Description = "Licences the FDMS (RevMax) devices we issue and provisions them with no manual certificates. Replaces the direct ZIMRA FDMS integration.",
        Stage = IntegrationStage.Planned,
        // The direct ZIMRA FDMS integration is the one this replaces.
        Replaces = "zimra-fdms",
        Icon = "cloud",
        NavOrder = 90,
        WorkItem = "#9215",
        Provides = [Connected(Capability.Fiscalisation, "Receipts fiscalised through Fiscal Cloud")],
        PlannedFlows =
        [
            new PlannedFlow(
                "Device licensing",
                "Licence for the FDMS (RevMax) device Telvonex issued to this council",
                FlowDirection.IntoEngine,
                CronExpression: null,
                EventTrigger: "Managed by Fiscal Cloud",
                TriggerNote: null,
                Requires: "This engine"),
            new PlannedFlow(
                "Zero-config device",
                "Device provisioned with its certificate: no manual loading or activation on site",
                FlowDirection.IntoEngine,
                CronExpression: null,
                EventTrigger: "Once, when the device is issued",
                TriggerNote: null,
                Requires: "This engine"),
            new PlannedFlow(
                "Fiscal operations",
                "Receipts fiscalised and the fiscal day run through Fiscal Cloud",
                FlowDirection.OutOfEngine,
                CronExpression: null,
                EventTrigger: "When a payment is receipted",
                TriggerNote: null,
                Requires: "Fiscal Cloud"),
        ],
    };

    /// <summary>
    /// Static property initializers run in textual order, so this list has to stay below every
    /// descriptor it names. Moved above them, it would capture nulls. NavOrder values restart by
    /// category here: the ERPs use 10 and 20, and the services use 10 through 90.
    /// </summary>
    public static IReadOnlyList<IntegrationDescriptor> All { get; } =
    [
        Dalrofen,
        SagePastel,
        Soltevik,
        TelvonexConnect,
        EInvoicing,
        ZimraFdms,
        FiscalCloud,
    ];
}
