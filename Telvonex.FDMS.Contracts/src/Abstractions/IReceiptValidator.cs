using Telvonex.FDMS.Contracts.Models.Dtos;
using Telvonex.FDMS.Contracts.Models.Validation;

namespace Telvonex.FDMS.Contracts.Abstractions;

/// <summary>
/// Validates a receipt locally before it is signed and submitted.
/// </summary>
internal interface IReceiptValidator
{
    /// <summary>
    /// Validates the supplied receipt.
    /// </summary>
    /// <param name="receipt">The receipt to validate.</param>
    /// <returns>A validation result containing any errors found.</returns>
    Task<ValidationResult> ValidateAsync(Receipt receipt);
}
