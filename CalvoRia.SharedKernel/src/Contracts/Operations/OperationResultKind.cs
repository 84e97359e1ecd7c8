namespace CalvoRia.SharedKernel.Contracts.Operations;

/// <summary>Outcome of a settled operation. Orthogonal to <see cref="OperationStatus" />.</summary>
public enum OperationResultKind
{
    /// <summary>
    /// Applies only once an operation has settled. A running operation has no outcome.
    /// </summary>
    Succeeded,
    Failed,
    /// <summary>An intent previously committed under the same natural key with a different value.</summary>
    Conflict
}
