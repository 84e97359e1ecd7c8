using CalvoRia.SharedKernel;
using CalvoRia.WebApp.Services.Integrations;
using ErrorOr;

namespace CalvoRia.WebApp.Services.Features;

/// <summary>
/// The whole truth behind one answer to "switching this feature on or off":
/// the jobs it touches, the checks behind it, what else it affects and the
/// payments still waiting to be receipted.
/// </summary>
public sealed record FeatureReview(
    FeatureResolution Feature,
    bool TurningOn,
    IReadOnlyList<ReviewJob> Jobs,
    IReadOnlyList<ReviewCheck> Checks,
    FeatureImpact AlsoAffects,
    PaymentsInFlight InFlight)
{
    /// <summary>
    /// True when any of the checks failed.
    /// </summary>
    public bool AnyFailing =>
        Checks.Any(c => c.Outcome == CheckOutcome.Fail);

    /// <summary>
    /// Which side of the change the caveats describe, for the proposed-change
    /// dialog.
    /// </summary>
    public string Situation =>
        TurningOn ? $"with {Feature.Feature.Name} on" : $"with {Feature.Feature.Name} off";


    /// <summary>
    /// The sentence that describes payments waiting to be receipted.
    /// </summary>
    public string InFlightSentence => InFlight switch
    {
        null => null!,
        PaymentsInFlight.Counted { Count: 0 } => "No payments are waiting to be receipted.",
        PaymentsInFlight.Counted { Count: 1 } =>
            "1 payment waiting to be receipted stays queued in Sync's payment store until Payments is turned back on.",
        PaymentsInFlight.Counted c =>
            $"{c.Count} payments waiting to be receipted stay queued in Sync's payment store until Payments is turned back on.",
        PaymentsInFlight.Unknown u =>
            "Couldn't count payments waiting to be receipted (" + u.Reason + "). Any there are stay queued until Payments is turned back on.",
        _ => throw new InvalidOperationException($"Unhandled {nameof(PaymentsInFlight)}: {InFlight}")
    };
}

/// <summary>
/// One entry of FeatureReview.Jobs, a scheduled job the change touches. Schedule and NextRun are
/// plain strings, so their formatting and time zone are set before the record is built, and nothing
/// here parses them. As a record it compares by all six values, so two entries with the same Name
/// but a different Note are not equal.
/// </summary>
public sealed record ReviewJob(
    string Name,
    string Schedule,
    string NextRun,
    bool Runs,
    string Note,
    string Href);
