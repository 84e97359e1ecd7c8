using CalvoRia.Modules.Fiscalization.Domain;

namespace CalvoRia.Modules.Fiscalization.Infrastructure.Repositories;

/// <summary>
/// One observed ServiceCode line pulled from an ERP invoice, together with how the tax
/// was resolved — the input shape for <see cref="IServiceTaxObservationRepository.RecordAsync"/>.
/// </summary>
public sealed record ServiceTaxSighting(
    string ServiceCode,
    string? Description,
    decimal? DeclaredRate,
    CalvoRia.Modules.Fiscalization.Services.TaxSource? ResolvedVia,
    string? ResolvedTaxName,
    int? ResolvedTaxId);

/// <summary>
/// Read/write contract for observed ServiceCode sightings.
/// </summary>
public interface IServiceTaxObservationRepository
{
    /// <summary>
    /// Records one batch of observed ServiceCode sightings, updating the existing
    /// ServiceTaxObservation row when the code has been seen before or inserting a
    /// fresh row otherwise.
    /// </summary>
    Task RecordAsync(
        IReadOnlyList<ServiceTaxSighting> sightings,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The full set of observed ServiceCodes.
    /// </summary>
    Task<List<ServiceTaxObservation>> GetAllAsync(
        CancellationToken cancellationToken = default);
}
