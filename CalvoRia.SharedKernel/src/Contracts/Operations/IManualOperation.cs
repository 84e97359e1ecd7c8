/*
 * Contract for a manually run operation that reports OperationProgress records while executing and
 * can be cancelled.
 */
namespace CalvoRia.SharedKernel.Contracts.Operations;

public interface IManualOperation<in TRequest>
{
    /// <summary>
    /// Default members give no lock group, non-exclusive locking and no timeout unless an
    /// implementation overrides them.
    /// </summary>
    string? LockGroup => null;
    bool IsExclusiveInLockGroup => false;
    TimeSpan? Timeout => null;

    Task<OperationResult> ExecuteAsync(
        TRequest request,
        IProgress<OperationProgress> progress,
        CancellationToken cancellationToken);
}

public sealed record OperationProgress(
    OperationStatus Status,
    string Message,
    int? Percentage = null,
    int? ItemsProcessed = null,
    int? ItemsTotal = null);
