namespace CalvoRia.SharedKernel.Contracts.Services;

/// <summary>
/// A hold placed on an ERP provider: why it is held, the command that clears it (if any),
/// and the period it covers.
/// </summary>
public sealed record ErpHold(
    string Provider,
    string Reason,
    string? FixCommand,
    DateTimeOffset Since,
    DateTimeOffset Until)
{
    /// <summary>
    /// Omits the "Fix:" part when there is no fix command; Since and Until never appear.
    /// </summary>
    public override string ToString()
        => FixCommand != null
            ? $"{Provider}: {Reason} Fix: {FixCommand}"
            : Provider + ": " + Reason;
}
