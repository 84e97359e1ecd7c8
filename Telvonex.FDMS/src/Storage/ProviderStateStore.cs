/*
 * Reserves the next receipt counter and global number for a device. It increments both in the
 * device state row inside a serializable transaction and returns them together with the stored
 * last receipt hash and current fiscal day number.
 */
using Telvonex.FDMS.Contracts.Abstractions;
using Telvonex.FDMS.Contracts.Data;
using Telvonex.FDMS.Contracts.Data.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using System.Data.Common;
using Telvonex.FDMS.Data;
using Microsoft.Extensions.Logging;

namespace Telvonex.FDMS.Storage;

/// <summary>
    /// Storage state store that reserves the next receipt counter
    /// inside a serializable database transaction.
    /// </summary>
    internal sealed class ProviderStateStore : RelationalStateStore
    {
        private readonly IStorageProvider _provider;

        public ProviderStateStore(FiscalDbContext dbContext, ILogger<ProviderStateStore> logger, IStorageProvider provider)
            : base(dbContext, logger, false)
        {
            _provider = provider;
        }

        protected override async Task<CounterReservation> ReserveNextCounterCoreAsync(int deviceId, CancellationToken cancellationToken)
        {
            // Serializable isolation makes concurrent reservations for the same device behave as
            // if run one after another, so two callers cannot both get the same counter.
            await using var transaction = await DbContext.Database.BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken);

            // An unknown device throws before anything changes, and disposing the uncommitted
            // transaction rolls it back.
            var state = await DbContext.DeviceStates.FindAsync(new object[] { deviceId }, cancellationToken)
                ?? throw new InvalidOperationException($"Device {deviceId} not found.");

            // The hash is read but never updated here. Only the two counters change.
            var previousHash = state.LastReceiptHash;
            // Example: a counter of 41 and a global number of 1041 become a reservation of 42 and
            // 1042.
            state.LastReceiptCounter += 1;
            state.LastReceiptGlobalNo += 1;

            // Changes are saved inside the transaction and only become durable at commit. A
            // failure before commit leaves the counters unchanged.
            await DbContext.SaveChangesAsync(cancellationToken);
            await transaction.CommitAsync(cancellationToken);

            // The returned values are the new values after the increment, not the previous ones.
            return new CounterReservation(
                state.LastReceiptCounter,
                state.LastReceiptGlobalNo,
                previousHash,
                state.CurrentFiscalDayNo);
        }
    }
