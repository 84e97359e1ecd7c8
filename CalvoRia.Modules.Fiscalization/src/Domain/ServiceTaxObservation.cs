using CalvoRia.Modules.Fiscalization.Services;
using CalvoRia.SharedKernel.Domain;
using CalvoRia.SharedKernel.Extensions;
using System.ComponentModel.DataAnnotations.Schema;

namespace CalvoRia.Modules.Fiscalization.Domain;

/// <summary>
/// Accumulated observation history for one ServiceCode — what the ERP has actually
/// been sending, how often, and how its tax rate was resolved so far. It answers
/// "which ServiceCodes exist in this business's ERP data, and which of them are not
/// yet mapped to a tax?".
/// </summary>
public class ServiceTaxObservation : AuditableEntity
{
    /// <summary>
    /// The ERP's ServiceCode string verbatim ("INCOME-8.00").
    /// </summary>
    public string ServiceCode { get; private set; } = null!;

    /// <summary>
    /// ServiceDescription paired with this ServiceCode by the ERP — "Income Tax 8%".
    /// Observe only overwrites it with a non-empty value, so an empty sighting never
    /// erases a previously captured description.
    /// </summary>
    public string Description { get; private set; } = string.Empty;

    /// <summary>
    /// Total times this code has been observed.
    /// </summary>
    public long OccurrenceCount { get; private set; }

    /// <summary>
    /// The rate the ServiceCode itself declared, most recently seen.
    /// </summary>
    public decimal? LastDeclaredRate { get; private set; }

    /// <summary>
    /// How the most recent sighting of this code was resolved.
    /// </summary>
    public TaxSource? LastResolvedVia { get; private set; }

    /// <summary>
    /// Tax name from the most recent resolution, overwritten on every sighting; it may be null.
    /// </summary>
    public string? LastResolvedTaxName { get; private set; }

    /// <summary>
    /// Tax id from the most recent resolution, overwritten on every sighting; it may be null.
    /// </summary>
    public int? LastResolvedTaxId { get; private set; }

    /// <summary>
    /// Set only in Create; Observe never touches it, so it keeps the first sighting time.
    /// </summary>
    public long FirstSeenTimestamp { get; private set; }

    /// <summary>
    /// Refreshed on every sighting, so it is always greater than or equal to FirstSeenTimestamp.
    /// </summary>
    public long LastSeenTimestamp { get; private set; }

    /// <summary>
    /// FirstSeen and LastSeen are read-only views over the stored millisecond values and are not
    /// persisted themselves.
    /// </summary>
    [NotMapped]
    public DateTimeOffset FirstSeen => FirstSeenTimestamp.FromUnixTimeMilliseconds();

    [NotMapped]
    public DateTimeOffset LastSeen => LastSeenTimestamp.FromUnixTimeMilliseconds();

    /// <summary>
    /// True when the most recent sighting was not resolved through a mapping.
    /// </summary>
    public bool NeedsMapping => LastResolvedVia != TaxSource.Mapped;

    /// <summary>
    /// Records a brand-new observed sighting of a code not seen before.
    /// Repeat sightings go through Observe instead, preserving the original FirstSeenTimestamp.
    /// </summary>
    public static ServiceTaxObservation Create(
        string serviceCode,
        string? description,
        decimal? declaredRate,
        TaxSource? resolvedVia,
        string? resolvedTaxName,
        int? resolvedTaxId)
    {
        // A single clock read is used for both fields, so a new record has FirstSeen exactly equal
        // to LastSeen.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // A null description is stored as an empty string here; only Observe falls back to keeping the
        // earlier text.
        return new ServiceTaxObservation
        {
            ServiceCode = serviceCode,
            Description = description ?? string.Empty,
            OccurrenceCount = 1,
            LastDeclaredRate = declaredRate,
            LastResolvedVia = resolvedVia,
            LastResolvedTaxName = resolvedTaxName,
            LastResolvedTaxId = resolvedTaxId,
            FirstSeenTimestamp = now,
            LastSeenTimestamp = now
        };
    }

    /// <summary>
    /// Records a repeat sighting of an already-known code — same FirstSeenTimestamp,
    /// incremented OccurrenceCount, fresh LastSeenTimestamp/resolution snapshot. The
    /// Description only overwrites when the incoming sighting actually has one (an
    /// empty sighting never erases a previously captured description).
    /// </summary>
    public void Observe(
        string? description,
        decimal? declaredRate,
        TaxSource? resolvedVia,
        string? resolvedTaxName,
        int? resolvedTaxId)
    {
        // The resolution fields are replaced even with nulls, so NeedsMapping reflects only the
        // latest sighting.
        OccurrenceCount++;
        LastSeenTimestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        LastDeclaredRate = declaredRate;
        LastResolvedVia = resolvedVia;
        LastResolvedTaxName = resolvedTaxName;
        LastResolvedTaxId = resolvedTaxId;

        if (!string.IsNullOrWhiteSpace(description))
            Description = description;
    }
}
