/*
 * Combines the device, receipt, fiscal-day and health operation services into a single IFdmsSdk
 * object, which hands back each injected instance as it was given.
 */
using Telvonex.FDMS.Contracts;
using Telvonex.FDMS.Contracts.Operations;

namespace Telvonex.FDMS;

internal sealed class FdmsSdk(
    IDeviceOperations deviceOperations,
    IReceiptOperations receiptOperations,
    IFiscalDayOperations fiscalDayOperations,
    IHealthOperations healthOperations,
    IOfflineQueueOperations? offlineQueueOperations = null,
    IOutboxProcessor? outboxProcessor = null)
    : IFdmsSdk
{
    public IDeviceOperations Device => deviceOperations;
    public IReceiptOperations Receipts => receiptOperations;
    public IFiscalDayOperations FiscalDay => fiscalDayOperations;
    public IHealthOperations Health => healthOperations;
    /// <summary>
    /// Null unless an offline queue was supplied, and likewise Outbox below, so callers must check
    /// both.
    /// </summary>
    public IOfflineQueueOperations? OfflineQueue => offlineQueueOperations;
    public IOutboxProcessor? Outbox => outboxProcessor;
}
