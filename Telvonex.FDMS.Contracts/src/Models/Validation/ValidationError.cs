using Telvonex.FDMS.Contracts.Validation;

namespace Telvonex.FDMS.Contracts.Models.Validation;

/// <summary>
/// Represents a single validation error.
/// </summary>
/// <param name="PropertyName">The name of the property that failed validation.</param>
/// <param name="ErrorMessage">The human-readable error message.</param>
/// <param name="Severity">The severity of the validation problem.</param>
/// <param name="ErrorCode">Optional error code for categorization.</param>
public record ValidationError(
	string PropertyName,
	string ErrorMessage,
	ValidationSeverity Severity = ValidationSeverity.Error,
	string? ErrorCode = null);

/// <summary>
/// Represents the result of a validation operation.
/// </summary>
public class ValidationResult
{
	/// <summary>
	/// Errors and warnings live in separate lists so that warnings never affect IsValid.
	/// </summary>
	private readonly List<ValidationError> _errors = [];
	private readonly List<ValidationError> _warnings = [];

	/// <summary>
	/// Gets the list of validation errors.
	/// </summary>
	public IReadOnlyList<ValidationError> Errors => _errors;

	/// <summary>
	/// Gets the list of validation warnings.
	/// </summary>
	public IReadOnlyList<ValidationError> Warnings => _warnings;

	/// <summary>
	/// Gets a value indicating whether the validation passed.
	/// </summary>
	public bool IsValid => _errors.Count == 0;

	/// <summary>
	/// Adds an error to the validation result.
	/// </summary>
	/// <param name="propertyName">The name of the property that failed validation.</param>
	/// <param name="errorMessage">The error message.</param>
	public void AddError(string propertyName, string errorMessage)
	{
		// This overload always records an error, so every call makes the result invalid.
		_errors.Add(new ValidationError(propertyName, errorMessage, ValidationSeverity.Error));
	}

	/// <summary>
	/// Adds an error or warning to the validation result based on the severity.
	/// </summary>
	/// <param name="propertyName">The name of the property that failed validation.</param>
	/// <param name="errorMessage">The error message.</param>
	/// <param name="severity">The severity of the validation problem.</param>
	/// <param name="errorCode">Optional error code for categorization.</param>
	public void AddError(string propertyName, string errorMessage, ValidationSeverity severity, string? errorCode = null)
	{
		var error = new ValidationError(propertyName, errorMessage, severity, errorCode);
		// Only Error severity counts against IsValid; every other severity is stored as a warning.
		if (severity == ValidationSeverity.Error)
		{
			_errors.Add(error);
		}
		else
		{
			_warnings.Add(error);
		}
	}

	/// <summary>
	/// Entries are copied as they are, without checking their Severity, so an Error-severity item
	/// in the custom warnings list still leaves IsValid untouched.
	/// </summary>
	internal void AddFromCustomRule(ValidationRuleResult customResult)
	{
		foreach (var error in customResult.Errors)
			_errors.Add(error);
		// Duplicates are not removed; adding the same rule result twice lists each item twice.
		foreach (var warning in customResult.Warnings)
			_warnings.Add(warning);
	}
}
