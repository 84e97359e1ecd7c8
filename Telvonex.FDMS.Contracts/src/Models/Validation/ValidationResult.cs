/*
 * Validation outcome as an error list: empty means valid; Failure copies the given errors into a
 * list.
 */
namespace Telvonex.FDMS.Contracts.Models.Validation;

public sealed record ValidationResult(
    IReadOnlyList<FdmsError> Errors)
{
    public bool IsValid => Errors.Count == 0;

    public static ValidationResult Success()
        => new([]);

    public static ValidationResult Failure(IEnumerable<FdmsError> errors)
        => new(errors.ToList());
}
