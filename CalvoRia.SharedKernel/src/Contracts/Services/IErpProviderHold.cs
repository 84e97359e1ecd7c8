namespace CalvoRia.SharedKernel.Contracts.Services;

/// <summary>
/// In-memory signal that an ERP provider cannot fulfil its obligations.
/// Set by the tenant instance when the active ERP has no implementation;
/// checked by the Soltevik backend in GetSyncCapabilities; cleared when a
/// successful connect happens.
/// </summary>
public interface IErpProviderHold
{
    /// <summary>
    /// Null while no hold is set. Cleared again after a successful connect.
    /// </summary>
    ErpHold? Current { get; }
    void Hold(string provider, string reason, string fixCommand);
}
