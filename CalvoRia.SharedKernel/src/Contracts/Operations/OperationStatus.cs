namespace CalvoRia.SharedKernel.Contracts.Operations;

/// <summary>Lifecycle state of an operation.</summary>
public enum OperationStatus
{
    /// <summary>
    /// Failed here is a lifecycle state. OperationResultKind records the outcome separately.
    /// </summary>
    Running,
    Completed,
    Failed
}
