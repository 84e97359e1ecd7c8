using ErrorOr;

namespace CalvoRia.SharedKernel.Contracts.Operations;

/// <summary>
/// Represents the result of a background operation (sync, calculation, migration, etc.)
/// </summary>
public sealed record OperationResult(
    bool Success,
    Dictionary<string, string> Summary,
    string? ErrorMessage = null,
    TimeSpan Duration = default,
    OperationResultKind Kind = OperationResultKind.Succeeded)
{
    /// <summary>
    /// Creates a successful operation result.
    /// </summary>
    public static OperationResult Succeeded(Dictionary<string, string> summary, TimeSpan duration) =>
        new(true, summary, null, duration, OperationResultKind.Succeeded);

    /// <summary>
    /// Creates a failed operation result.
    /// </summary>
    public static OperationResult Failed(string error, TimeSpan duration) =>
        new(false, new Dictionary<string, string>(), error, duration, OperationResultKind.Failed);

    /// <summary>
    /// Creates a conflict operation result.
    /// </summary>
    public static OperationResult Conflict(string message, TimeSpan duration) =>
        new(false, new Dictionary<string, string>(), message, duration, OperationResultKind.Conflict);
}
