using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Validation;
using Telvonex.FDMS.Contracts.Operations;

namespace Telvonex.FDMS.Contracts.Validation;

/// <summary>What a custom rule sees: the receipt and, when cached, the device configuration.</summary>
public sealed record ValidationContext(Receipt Receipt, DeviceConfig? DeviceConfig);

/// <summary>Findings of one custom rule, merged into the receipt's ValidationResult.</summary>
public sealed class ValidationRuleResult
{
    public IReadOnlyList<ValidationError> Errors { get; private init; } = [];
    public IReadOnlyList<ValidationError> Warnings { get; private init; } = [];

    public static ValidationRuleResult Success() => new();
    public static ValidationRuleResult WithErrors(IEnumerable<ValidationError> errors) => new() { Errors = errors.ToList() };
    public static ValidationRuleResult WithWarnings(params ValidationError[] warnings) => new() { Warnings = warnings };
}
