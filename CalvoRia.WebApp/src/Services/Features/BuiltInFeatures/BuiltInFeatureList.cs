using CalvoRia.SharedKernel.Configuration;

namespace CalvoRia.WebApp.Services.Features.BuiltInFeatures;

/// <summary>The features the engine ships, one per module switch.</summary>
public static class BuiltInFeatureList
{
    public static FeatureDescriptor Payments { get; } = new()
    {
        Id = "payments",
        Name = "Payments",
        What = "Receipts the payments Soltevik takes in the ERP.",
        Icon = "credit-card",
        SwitchKey = "Modules:Payments:Enabled",
        OnByDefault = true,
        ModuleName = "Payments",
        Needs = [FeatureNeed.Requires(Capability.PaymentIntake), FeatureNeed.Requires(Capability.Receipting), FeatureNeed.Optional(Capability.Fiscalisation)],
        GoesOut = "Receipts to the ERP",
        WhenOff = "Payments stay queued until Payments is turned back on.",
        TakesEffect = "After a restart",
        MoneyPath = true,
    };

    public static FeatureDescriptor Statements { get; } = new()
    {
        Id = "statements",
        Name = "Statements",
        What = "Generates the monthly statements from the ERP and distributes them.",
        Icon = "file-text",
        SwitchKey = "Modules:Statements:Enabled",
        OnByDefault = true,
        ModuleName = "Statements",
        Needs = [FeatureNeed.Requires(Capability.StatementSource), FeatureNeed.Optional(Capability.StatementChannel)],
        GoesOut = "Statements to the distribution channels",
        WhenOff = "No statements are generated.",
        TakesEffect = "After a restart",
    };

    public static FeatureDescriptor Payslips { get; } = new()
    {
        Id = "payslips",
        Name = "Payslips",
        What = "Generates payslips from the payroll and emails them.",
        Icon = "identification-card",
        SwitchKey = "Modules:Payslips:Enabled",
        OnByDefault = true,
        ModuleName = "Payslips",
        Needs = [FeatureNeed.Requires(Capability.PayslipSource), FeatureNeed.Optional(Capability.EmailDelivery)],
        GoesOut = "Payslips by email",
        WhenOff = "No payslips are generated.",
        TakesEffect = "After a restart",
    };

    public static FeatureDescriptor EInvoicing { get; } = new()
    {
        Id = "e-invoicing",
        Name = "E-invoicing counters",
        What = "Feeds the e-invoicing platform's counters and takes in their payments.",
        Icon = "storefront",
        SwitchKey = "Modules:EInvoicing:Enabled",
        OnByDefault = true,
        ModuleName = "EInvoicing",
        Needs = [FeatureNeed.Requires(Capability.CounterLink), FeatureNeed.Requires(Capability.CounterLedger)],
        GoesOut = "Master data and account standing to the platform",
        WhenOff = "The counters get no updates.",
        TakesEffect = "After a restart",
        MoneyPath = true,
    };
}

/// <summary>Fiscal compliance: receipts fiscalised with ZIMRA (switched by Fdms:IsEnabled).</summary>
public static class FiscalCompliance
{
    public static FeatureDescriptor Descriptor { get; } = new()
    {
        Id = "fiscal-compliance",
        Name = "Fiscal compliance",
        What = "Fiscalises every receipt with ZIMRA through the fiscal device.",
        Icon = "receipt",
        SwitchKey = FdmsConfigurationKeys.GetFullKey(FdmsConfigurationKeys.IsEnabled),
        OnByDefault = false,
        Needs = [FeatureNeed.Requires(Capability.Fiscalisation)],
        GoesOut = "Fiscal receipts to ZIMRA",
        WhenOff = "Receipts are not fiscalised.",
        TakesEffect = "After a restart",
        MoneyPath = true,
    };

    public static string Href => Descriptor.Href;
}
