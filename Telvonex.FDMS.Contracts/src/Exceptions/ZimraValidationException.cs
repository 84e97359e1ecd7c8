using Telvonex.FDMS.Contracts.Models.Validation;

namespace Telvonex.FDMS.Contracts.Exceptions;

/// <summary>
/// Raised by client-side pre-flight validators when a request would be
/// rejected by ZIMRA — no round-trip is made. The errors are exposed through
/// <see cref="Errors"/>.
/// </summary>
public class ZimraValidationException : Exception
{
    /// <summary>
    /// The list is stored as given, so callers must not change it later.
    /// </summary>
    public ZimraValidationException(IReadOnlyList<ValidationError> errors)
        : base("One or more client-side validation errors occurred. See the 'Errors' property for details.")
        => Errors = errors;

    public IReadOnlyList<ValidationError> Errors { get; }
}
