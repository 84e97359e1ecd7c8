namespace CalvoRia.SharedKernel.Configuration.Erp;

/// <summary>
/// Result of configuration validation for a provider.
/// </summary>
/// <param name="IsValid">Whether the configuration is valid for use.</param>
/// <param name="MissingFields">List of missing required fields if validation failed.</param>
/// <param name="InvalidFields">List of invalid field values if validation failed.</param>
/// <param name="ValidationMessage">Detailed validation message.</param>
public record ConfigurationValidationResult(
    bool IsValid,
    IReadOnlyList<string> MissingFields,
    IReadOnlyList<string> InvalidFields,
    string? ValidationMessage = null)
{
    /// <summary>
    /// Creates a successful validation result.
    /// </summary>
    public static ConfigurationValidationResult Success() => 
        new(true, Array.Empty<string>(), Array.Empty<string>(), "Configuration is valid");
    
    /// <summary>
    /// Creates a failed validation result with missing fields.
    /// </summary>
    public static ConfigurationValidationResult Failed(IEnumerable<string> missingFields, string? message = null) =>
        new(false, missingFields.ToList(), Array.Empty<string>(), message);
    
    /// <summary>
    /// Creates a failed validation result with both missing and invalid fields.
    /// </summary>
    public static ConfigurationValidationResult Failed(
        IEnumerable<string> missingFields, 
        IEnumerable<string> invalidFields, 
        string? message = null) =>
        new(false, missingFields.ToList(), invalidFields.ToList(), message);
}
