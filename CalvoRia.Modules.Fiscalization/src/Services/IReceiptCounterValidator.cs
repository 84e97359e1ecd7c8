using ErrorOr;

namespace CalvoRia.Modules.Fiscalization.Services;

/// <summary>
/// Pre-send receipt-counter continuity check for a device.
/// </summary>
public interface IReceiptCounterValidator
{
    /// <summary>
    /// Checks currentCounter against the previous counters for the device before a receipt is sent.
    /// </summary>
    Task<ErrorOr<Success>> ValidateCounterSequenceAsync(int deviceId, int currentCounter,
        CancellationToken cancellationToken = default);
}
