using Telvonex.FDMS.Contracts.Models.Dtos;
using System.Threading;
using System.Threading.Tasks;

namespace Telvonex.FDMS.Contracts.Validation;

/// <summary>
/// Extension point for receipt preflight validation. A rule inspects a receipt draft
/// (before it is fiscalized) and reports zero or more issues. Register custom rules
/// via <c>AddValidationRule</c> on the SDK builder. Rules are resolved from DI (their own dependencies
/// are injected).
/// </summary>
public interface IReceiptValidationRule
{
    /// <summary>Validate the receipt context and return zero or more issues.</summary>
    Task<ValidationRuleResult> ValidateAsync(ValidationContext context, CancellationToken cancellationToken = default);
}
