namespace CalvoRia.WebApp.Services.Features;

/// <summary>
/// One row of a feature's review: its outcome, its text, and an optional detail and link.
/// </summary>
/// <param name="Outcome">The outcome this row reports.</param>
/// <param name="Text">The row's sentence.</param>
/// <param name="Detail">An optional sub-line.</param>
/// <param name="LinkText">The text of an optional link.</param>
/// <param name="Href">Where the optional link points.</param>
public sealed record ReviewCheck(CheckOutcome Outcome, string Text, string? Detail = null, string? LinkText = null, string? Href = null);
