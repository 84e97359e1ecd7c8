using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Outcome of resolving one item against the tax cache.
/// </summary>
public sealed record TaxResolution(
    int TaxId,
    string TaxName,
    decimal? TaxPercent,
    TaxSource Source,
    bool Snapped = false,
    decimal? OverriddenDeclaredRate = null);
