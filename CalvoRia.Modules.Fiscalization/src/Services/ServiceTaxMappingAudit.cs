using Telvonex.FDMS.Contracts.Operations;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// A registered fiscal tax whose validity window closes within
/// <see cref="ServiceTaxMappingAudit.ExpiryWarningDays"/> days of the evaluation date.
/// </summary>
/// <param name="ServiceCode">The service code that maps to this tax.</param>
/// <param name="TaxId">The FDMS-registered tax id.</param>
/// <param name="TaxName">The FDMS-registered tax name, for a human reading the log.</param>
/// <param name="ValidTo">The date the tax stops being valid.</param>
/// <param name="DaysRemaining">Whole days from the evaluation date until <paramref name="ValidTo"/>.</param>
public sealed record ServiceTaxMappingExpiry(
    string ServiceCode,
    int TaxId,
    string TaxName,
    DateTime ValidTo,
    int DaysRemaining);

/// <summary>
/// The outcome of checking a service-tax mapping against the fiscal taxes FDMS has approved.
/// </summary>
/// <param name="Unresolved">
/// Mapped <c>serviceCode -> tax identifier</c> pairs whose identifier matches nothing approved.
/// </param>
/// <param name="Expiring">Resolved taxes at or inside the warning window.</param>
/// <param name="ByName">
/// Mappings that resolved only because the identifier was read as a tax name (see
/// <see cref="LineTaxResolver.FindTax"/>). Functional, but broken silently by any legitimate tax
/// rename, so it is worth surfacing.
/// </param>
public sealed record ServiceTaxMappingAuditResult(
    IReadOnlyList<string> Unresolved,
    IReadOnlyList<ServiceTaxMappingExpiry> Expiring,
    IReadOnlyList<string> ByName)
{
    /// <summary>True when nothing needs attention.</summary>
    public bool IsClean => Unresolved.Count == 0 && Expiring.Count == 0 && ByName.Count == 0;
}

/// <summary>
/// Re-evaluates a configured <c>serviceCode -> tax identifier</c> mapping against the taxes FDMS has
/// <i>currently approved</i>.
///
/// <para>
/// The mapping itself is fixed at deploy time, but what it resolves to is not: a tax ZIMRA replaces
/// later closes at <c>ValidTo</c> and stops being in the approved set, and its replacement is
/// approved under a <i>new</i> id. So this has to be checked against the live approved set rather
/// than trusted from configuration.
/// </para>
/// </summary>
public static class ServiceTaxMappingAudit
{
    /// <summary>
    /// How close a tax's <c>ValidTo</c> has to be before the audit reports it, in days.
    ///
    /// <para>
    /// Deliberately coarse and deliberately larger than any plausible evaluation cadence, so the
    /// warning cannot be missed by a missed or delayed run.
    /// </para>
    /// </summary>
    public const int ExpiryWarningDays = 60;

    /// <summary>Evaluates a mapping against the approved taxes, as at <paramref name="asOf"/>.</summary>
    public static ServiceTaxMappingAuditResult Evaluate(
        IReadOnlyDictionary<string, string> serviceTaxes,
        IReadOnlyList<TaxRate> registeredTaxes,
        DateTime asOf)
    {
        var unresolved = new List<string>();
        var expiring = new List<ServiceTaxMappingExpiry>();
        var byName = new List<string>();

        // Each mapping entry is checked on its own. One entry can be reported as both by-name and
        // expiring, but an unresolved entry is reported only as unresolved.
        foreach (var (key, identifier) in serviceTaxes)
        {
            // Resolve exactly as the catalogue resolves a menu line, including the name tier, so
            // the audit cannot pass a mapping that the catalogue would then reject.
            var match = LineTaxResolver.FindTax(registeredTaxes, identifier, asOf);

            if (match is null)
            {
                // The entry is reported as "key -> identifier", so the raw configured value shows
                // up in the result.
                unresolved.Add($"{key} -> {identifier}");
                continue;
            }

            if (match.MatchedByName)
                byName.Add($"{key} -> '{identifier}' (id {match.Tax.TaxId})");

            // A tax with no ValidTo is treated as open-ended and is never reported as expiring.
            if (match.Tax.ValidTo is { } validTo)
            {
                // Floor counts whole days only, so a ValidTo 60.9 days away gives 60 and is
                // reported, while one already in the past gives a negative number and is reported
                // too. Both DateTimes are subtracted as they are, regardless of their Kind.
                var daysRemaining = (int)Math.Floor((validTo - asOf).TotalDays);

                // The comparison is inclusive, so exactly ExpiryWarningDays (60) remaining is
                // included in the warning.
                if (daysRemaining <= ExpiryWarningDays)
                    expiring.Add(new ServiceTaxMappingExpiry(key, match.Tax.TaxId, match.Tax.TaxName, validTo, daysRemaining));
            }
        }

        return new ServiceTaxMappingAuditResult(unresolved, expiring, byName);
    }
}
