namespace CalvoRia.WebApp.Services.Integrations;

/// <summary>
/// A labelled value an integration's page shows in a table beside its status.
/// </summary>
public sealed record IntegrationFact(string Label, string Value, bool Monospace = false);

/// <summary>
/// What an integration says about itself: its state, a label, and an optional attention message
/// and hint.
///
/// <see cref="Facts"/> is optional and empty by default.
/// </summary>
public sealed record IntegrationStatus(
    IntegrationState State,
    string Label,
    string? Attention = null,
    string? Hint = null)
{
    /// <summary>
    /// Kept out of the positional parameters, so callers set it with an initializer and it is never
    /// null unless set so.
    /// </summary>
    public IReadOnlyList<IntegrationFact> Facts { get; init; } = Array.Empty<IntegrationFact>();
}
