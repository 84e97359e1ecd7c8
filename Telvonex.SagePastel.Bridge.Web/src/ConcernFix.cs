namespace Telvonex.SagePastel.Bridge.Web;

/// <summary>Where somebody who reads the report should get past the problem.</summary>
/// <remarks>At most one of <see cref="Command"/> and <see cref="Href"/> is set.</remarks>
public sealed record ConcernFix(string Text, string? Command = null, string? Href = null);
