namespace CalvoRia.SharedKernel.Contracts.Monitoring;

/// <summary>
/// Secret-free option ids for the monitor's public vocabularies. Recorded
/// per run at dispatch; older locals stay NULL and render absent. Adding a
/// constant never changes a meaning already recorded.
/// </summary>
public static class WorkflowTypes
{
    /// <summary>
    /// These strings are recorded per run, so renaming one would orphan meanings already recorded.
    /// </summary>
    public const string Payment = "Payment";
    public const string Statement = "Statement";
    public const string FiscalDay = "FiscalDay";
}
