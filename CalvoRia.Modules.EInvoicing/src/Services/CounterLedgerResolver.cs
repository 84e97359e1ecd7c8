using CalvoRia.SharedKernel.Contracts.Infrastructure;

namespace CalvoRia.Modules.EInvoicing.Services;

/// <summary>
/// The active ERP provider's counter ledger, or null when that provider has none (every run then
/// ends with <c>EInvoicing.NoErpSupport</c>).
/// </summary>
public sealed class CounterLedgerResolver(IActiveErp activeErp)
{
    /// <summary>The configured provider key, for messages.</summary>
    public string ActiveProvider => activeErp.ProviderKey;

    public IErpCounterLedger? Resolve() => activeErp.Get<IErpCounterLedger>();
}
