using Telvonex.FDMS.Contracts.Operations;

namespace Telvonex.FDMS.Contracts;

/// <summary>
/// Entry point of the SDK, grouping the FDMS operations by area.
/// </summary>
public interface IFdmsSdk
{
    /// <summary>Device registration and certificate operations.</summary>
    IDeviceOperations Device { get; }

    /// <summary>Fiscal receipt operations.</summary>
    IReceiptOperations Receipts { get; }

    /// <summary>Fiscal day open/close operations.</summary>
    IFiscalDayOperations FiscalDay { get; }

    /// <summary>Device health and diagnostics operations.</summary>
    IHealthOperations Health { get; }

    /// <summary>Offline receipt queue operations.</summary>
    IOfflineQueueOperations OfflineQueue { get; }

    /// <summary>Outbox processing operations.</summary>
    IOutboxProcessor Outbox { get; }
}
