using ErrorOr;

namespace CalvoRia.SharedKernel.Contracts.Infrastructure;

/// <summary>
/// Represents a structured failure raised while streaming an ERP statement.
/// Preserves the ERP error type and error code so SQL/SDK failures are not
/// collapsed into generic runtime exceptions.
/// </summary>
public sealed class ErpStatementStreamException : Exception
{
    /// <summary>
    /// Code and ErrorType carry the streaming failure's error details through the exception, so
    /// callers can read them back.
    /// </summary>
    public string Code { get; }
    public ErrorType ErrorType { get; }

    public ErpStatementStreamException(
        string code,
        string message,
        ErrorType errorType,
        Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
        ErrorType = errorType;
    }
}
