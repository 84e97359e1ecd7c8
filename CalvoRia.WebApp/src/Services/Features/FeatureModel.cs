namespace CalvoRia.WebApp.Services.Features;

/// <summary>What an integration can offer the features.</summary>
public enum Capability
{
    Receipting,
    StatementSource,
    AccountBalances,
    ExchangeRates,
    PayslipSource,
    CounterLedger,
    PaymentIntake,
    StatementChannel,
    EmailDelivery,
    CounterLink,
    Fiscalisation,
}

public static class CapabilityText
{
    public static string Lower(Capability capability) => capability switch
    {
        Capability.Receipting => "receipting",
        Capability.StatementSource => "statement source",
        Capability.AccountBalances => "account balances",
        Capability.ExchangeRates => "exchange rates",
        Capability.PayslipSource => "payslip source",
        Capability.CounterLedger => "counter ledger",
        Capability.PaymentIntake => "payment intake",
        Capability.StatementChannel => "statement channel",
        Capability.EmailDelivery => "email delivery",
        Capability.CounterLink => "counter link",
        Capability.Fiscalisation => "fiscalisation",
        _ => capability.ToString().ToLowerInvariant(),
    };
}

public enum ProvisionCondition { WhenActiveErp, WhenConnected }

/// <summary>An integration's offer of a capability, and when it holds.</summary>
public sealed record CapabilityProvision(Capability Capability, ProvisionCondition Condition, string How);

/// <summary>Ordered: up to Assumed a need counts as met.</summary>
public enum NeedCoverage { Provided, Assumed, NotSetUp, Missing }

/// <summary>On or available; the *MissingNeeds states lack a required capability; the *AfterRestart ones wait for a restart.</summary>
public enum FeatureState { On, Available, MissingNeeds, OnMissingNeeds, OnAfterRestart, OffAfterRestart }

public enum FeatureChangeKind { WouldStop, LosesOptional, Moves, GetsWhatItNeeds }

public enum CheckOutcome { Pass, Warn, Fail }

/// <summary>A feature's switch as configured, and as the running engine has it (they differ until a restart).</summary>
public sealed record FeatureSwitch(bool Configured, bool Running)
{
    public bool PendingRestart => Configured != Running;
}

/// <summary>The other features a switch changes.</summary>
public sealed record FeatureImpact(IReadOnlyList<FeatureChange> Changes);

public abstract record PaymentsInFlight
{
    private PaymentsInFlight() { }
    public sealed record Counted(int Count) : PaymentsInFlight;
    public sealed record Unknown(string Reason) : PaymentsInFlight;
}

public static class FeatureRoutes
{
    public const string Index = "/features";

    public static string Card(string featureId) => $"{Index}#{featureId}";
}
