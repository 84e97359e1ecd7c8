namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Extension methods for parsing configuration values to primitive types.
/// </summary>
public static class ConfigurationParsingExtensions
{
    /// <summary>
    /// Parses a nullable string to int, returning null if parsing fails or string is null/empty.
    /// </summary>
    public static int? ParseToInt(this string? value)
    {
        // Uses the current culture and accepts surrounding whitespace; out-of-range numbers return
        // null rather than throwing.
        return int.TryParse(value, out var result) ? result : null;
    }

    /// <summary>
    /// Parses a nullable string to bool, returning null if parsing fails or string is null/empty.
    /// </summary>
    public static bool? ParseToBool(this string? value)
    {
        // Accepts only "true"/"false", any case; "1", "yes" and the like return null.
        return bool.TryParse(value, out var result) ? result : null;
    }
}
