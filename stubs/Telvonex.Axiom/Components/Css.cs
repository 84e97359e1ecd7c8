// Stand-in for Telvonex.Axiom: joins a component's own classes with the caller's Class parameter.
namespace Telvonex.Axiom.Components;

internal static class Css
{
    public static string Join(params string?[] parts) =>
        string.Join(' ', parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>"Outline" → "outline", as used in the class hooks.</summary>
    public static string Token(Enum value) => value.ToString().ToLowerInvariant();
}
