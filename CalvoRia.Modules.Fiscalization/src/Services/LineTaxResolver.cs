using System.Globalization;
using Telvonex.FDMS.Contracts.Operations;
using ErrorOr;

namespace CalvoRia.Modules.Fiscalization.Services;

public static class LineTaxResolver
{
    /// <summary>
    /// How far a percentage derived from a line's VAT amount may lie from a registered rate
    /// and still be matched to it.
    /// </summary>
    public const decimal SnapTolerancePercent = 0.05m;

    public static ErrorOr<TaxResolution> Resolve(
        LineTaxInput line,
        IReadOnlyList<TaxRate> registeredTaxes,
        IReadOnlyDictionary<string, string> serviceTaxes,
        string? unresolvedPolicy,
        DateTime asOf)
    {
        // A rate is valid from ValidFrom inclusive up to ValidTo exclusive; a null ValidTo means
        // open-ended.
        var available = registeredTaxes
            .Where(t => t.ValidFrom <= asOf && (t.ValidTo is null || t.ValidTo > asOf))
            .ToList();
        if (available.Count == 0)
        {
            return Error.Failure(
                "Fdms.NoRegisteredTaxes",
                "The device has no tax rates registered with ZIMRA for this date. " +
                "Open a fiscal day to refresh the device configuration before fiscalising.");
        }

        // 1. The seller's own service code → tax mapping. An explicit identity the operator
        // declared; everything below is inference.
        if (!string.IsNullOrWhiteSpace(line.ServiceCode)
            && serviceTaxes.TryGetValue(line.ServiceCode.Trim(), out var mapped))
        {
            var match = FindByIdentity(available, mapped);
            if (match is null)
            {
                return Error.Validation(
                    "Fdms.ServiceTaxNotRegistered",
                    $"Service code '{line.ServiceCode}' is mapped to '{mapped}', which this device is " +
                    $"not registered for. Registered: {Describe(available)}. Map it to a tax id.");
            }

            // When the declared rate disagrees with the mapped one, the declared value is kept
            // alongside the mapped tax, while the mapped percentage is what gets used.
            var overriddenDeclaredRate = line.DeclaredRate is { } r && r != match.Tax.TaxPercent ? r : (decimal?)null;
            return new TaxResolution(match.Tax.TaxId, match.Tax.TaxName, match.Tax.TaxPercent, TaxSource.Mapped, false, overriddenDeclaredRate);
        }

        // 2. The declared percentage, matched exactly.
        if (line.DeclaredRate is { } percent)
        {
            // Zero tolerance means only an identical percentage counts, so 15.49 never matches
            // 15.5.
            var exact = MatchByPercent(available, percent, tolerance: 0);
            if (exact.Count == 0)
            {
                return Error.Validation(
                    "Fdms.TaxRateNotRegistered",
                    $"Line '{line.Description}' declares {percent}%, which this device is not " +
                    $"registered for. Registered: {Describe(available)}. Correct the rate in the ERP, " +
                    $"or map its service code in Fdms:ServiceTaxes to one of those tax ids.");
            }

            // Two registered taxes can share a percentage, for example two zero-rated categories;
            // a bare number cannot choose between them.
            if (exact.Count > 1)
                return Ambiguous(line, $"declares {percent}%", exact);

            var chosen = exact[0];
            return new TaxResolution(chosen.TaxId, chosen.TaxName, chosen.TaxPercent, TaxSource.Declared, false);
        }

        // 3. No declared percentage, but a VAT amount — derive it, then snap within tolerance.
        if (line.VatAmount is { } vat
            && vat > 0
            && line.Amount > vat)
        {
            // Amount = net + vat, and net = vat / (rate/100) — hence rate = vat / (amount − vat) × 100.
            var derived = Math.Round(vat / (line.Amount - vat) * 100, 2, MidpointRounding.AwayFromZero);
            // Example: amount 115.50, VAT 15.50 gives 15.50 / 100.00 × 100 = 15.5%; a derived
            // 15.53 still snaps to 15.5 within 0.05.
            var snap = MatchByPercent(available, derived, SnapTolerancePercent);

            if (snap.Count == 0)
            {
                return Error.Validation(
                    "Fdms.TaxRateNotRegistered",
                    $"Line '{line.Description}' implies {derived}% from its VAT amount, which this device " +
                    $"is not registered for. Registered: {Describe(available)}.");
            }

            if (snap.Count > 1)
                return Ambiguous(line, $"implies {derived}% from its VAT amount", snap);

            var chosen = snap[0];
            // Recorded so the fiscal outcome can show whether the chosen rate differs from the derived one.
            return new TaxResolution(
                chosen.TaxId,
                chosen.TaxName,
                chosen.TaxPercent,
                TaxSource.Deduced,
                chosen.TaxPercent != derived);
        }

        // 4. Nothing to go on — resolve the one rate the seller has declared policy for, if any.
        if (!string.IsNullOrWhiteSpace(unresolvedPolicy))
        {
            // The policy applies only once mapping, declared rate and VAT amount have all failed
            // to decide.
            var policy = FindByIdentity(available, unresolvedPolicy);
            if (policy is null)
            {
                return Error.Validation(
                    "Fdms.UnresolvedTaxPolicyNotRegistered",
                    $"Fdms:UnresolvedTaxPolicy is set to '{unresolvedPolicy}', which this device is not " +
                    $"registered for. Registered: {Describe(available)}. Set it to a tax id.");
            }

            return new TaxResolution(policy.Tax.TaxId, policy.Tax.TaxName, policy.Tax.TaxPercent, TaxSource.Policy, false);
        }

        return Error.Validation(
            "Fdms.MissingTaxRate",
            $"No tax could be resolved for line '{line.Description}': it carries no rate, no VAT amount, " +
            $"and its service code '{line.ServiceCode ?? "(none)"}' is not mapped. Map it in " +
            $"Fdms:ServiceTaxes, or set Fdms:UnresolvedTaxPolicy, to one of these tax ids: {Describe(available)}.");
    }

    /// <summary>
    /// Resolves an identity to its registered tax among the rates valid on the given date,
    /// reporting whether it matched by name. Returns null when nothing matches.
    /// </summary>
    public static TaxIdentityMatch? FindTax(
        IReadOnlyList<TaxRate> registeredTaxes,
        string identity,
        DateTime asOf)
    {
        // Same validity window as Resolve, so both entry points see the same set of rates.
        var available = registeredTaxes
            .Where(t => t.ValidFrom <= asOf && (t.ValidTo is null || t.ValidTo > asOf))
            .ToList();
        return FindByIdentity(available, identity);
    }

    /// <summary>
    /// Resolves an identity that is EITHER ZIMRA's numeric id OR a registered tax name.
    ///
    /// The id is tried first and by value; a name is matched case-insensitively and resolved
    /// to the registered tax.
    /// </summary>
    private static TaxIdentityMatch? FindByIdentity(
        IReadOnlyList<TaxRate> available,
        string identity)
    {
        var trimmed = identity.Trim();
        // A numeric identity that matches no id falls through to a name lookup, so a tax literally
        // named "1" can still be found.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
        {
            var byId = available.FirstOrDefault(t => t.TaxId == id);
            if (byId is not null)
                return new TaxIdentityMatch(byId, MatchedByName: false);
        }

        var byName = available.FirstOrDefault(
            t => string.Equals(t.TaxName, trimmed, StringComparison.OrdinalIgnoreCase));
        return byName is null ? null : new TaxIdentityMatch(byName, MatchedByName: true);
    }

    /// <summary>
    /// Matches by percentage within an inclusive tolerance. Returns every match so the caller
    /// can tell "unique" from "ambiguous".
    /// </summary>
    private static IReadOnlyList<TaxRate> MatchByPercent(
        IReadOnlyList<TaxRate> available, decimal percent, decimal tolerance)
    {
        var exact = available.Where(t => t.TaxPercent == percent).ToList();
        // An exact hit always wins over near ones, even when tolerance is allowed.
        if (exact.Count > 0 || tolerance <= 0)
            return exact;

        // No exact hit: take the nearest within tolerance, and every entry tied at that distance.
        var near = available.Where(t => t.TaxPercent is not null && Math.Abs(t.TaxPercent.Value - percent) <= tolerance).ToList();
        if (near.Count <= 1)
            return near;

        var nearest = near.Min(t => Math.Abs(t.TaxPercent!.Value - percent));
        // Example: derived 10.00 with rates 9.95 and 10.05 are both 0.05 away, so both return and
        // the caller reports ambiguity.
        return near.Where(t => Math.Abs(t.TaxPercent!.Value - percent) == nearest).ToList();
    }

    private static Error Ambiguous(LineTaxInput line, string what, IReadOnlyList<TaxRate> candidates)
    {
        const string code = "Fdms.TaxRateAmbiguous";
        return Error.Validation(
            code,
            $"Line '{line.Description}' {what}, which matches more than one tax registered on this " +
            $"device: {Describe(candidates)}. A rate cannot say which was meant — map its service " +
            $"code '{line.ServiceCode ?? "(none)"}' in Fdms:ServiceTaxes to the intended tax id.");
    }

    /// <summary>
    /// Null percentages are shown as exempt, not 0%, since the two are registered differently.
    /// </summary>
    private static string Describe(IReadOnlyList<TaxRate> available) =>
        string.Join(", ", available.Select(t => t.TaxPercent is { } p ? $"{t.TaxId} ({t.TaxName}, {p}%)" : $"{t.TaxId} ({t.TaxName}, exempt)"));
}
