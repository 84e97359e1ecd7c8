namespace CalvoRia.ErpPlugin.Dalrofen;

/// <summary>
/// Chosen by the VatMode setting, whose allowed values "Inclusive,Exclusive" must keep matching
/// these member names.
/// </summary>
public enum VatCalculationMode
{
    /// <summary>
    /// VAT is already included in the total (VAT Inclusive pricing)
    /// Total = Subtotal + VAT
    /// </summary>
    Inclusive,

    /// <summary>
    /// VAT needs to be added on top of the subtotal (VAT Exclusive pricing)
    /// Total = Subtotal (VAT added later or unchanged)
    /// </summary>
    Exclusive
}
