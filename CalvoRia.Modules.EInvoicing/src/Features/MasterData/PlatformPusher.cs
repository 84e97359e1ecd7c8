/*
 * Synchronizes one kind of code set with the platform by comparing each source item's content hash
 * against the stored PushedRecord rows for that kind. New or changed items, plus previously active
 * keys missing from the input, go through the caller's upsert delegate in batches. After each
 * accepted batch the matching records are created or updated and saved, so stored state only
 * advances for data the platform took. The endpoint's capability is recorded as available on
 * completion, or as not available when the platform reports the operation unsupported.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalvoRia.Modules.EInvoicing.Configuration;
using CalvoRia.Modules.EInvoicing.Domain;
using CalvoRia.Modules.EInvoicing.Infrastructure;
using CalvoRia.Modules.EInvoicing.Platform;
using CalvoRia.Modules.EInvoicing.Services;
using ErrorOr;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace CalvoRia.Modules.EInvoicing.Features.MasterData;

/// <summary>
/// Generic push of code sets to the platform: diff the source rows against
/// <see cref="PushedRecord"/> by content hash, upsert the new/changed, mark the vanished
/// inactive, record the result.
/// </summary>
public sealed class PlatformPusher
{
    /// <summary>
    /// Hashes are taken over the item's JSON with these options, so changing them changes every
    /// hash and makes all records look changed on the next push.
    /// </summary>
    private static readonly JsonSerializerOptions HashJson = new(JsonSerializerDefaults.Web);
    private readonly EInvoicingDbContext db;
    private readonly SyncStateStore state;
    private readonly IOptionsMonitor<EInvoicingOptions> options;
    private readonly TimeProvider clock;

    public PlatformPusher(
        EInvoicingDbContext db,
        SyncStateStore state,
        IOptionsMonitor<EInvoicingOptions> options,
        TimeProvider clock)
    {
        this.db = db;
        this.state = state;
        this.options = options;
        this.clock = clock;
    }

    public async Task<ErrorOr<PushOutcome>> PushAsync<T>(
        string kind,
        string endpoint,
        IReadOnlyList<T> items,
        Func<T, string> keyOf,
        Func<T, string> detailOf,
        Func<string /*key*/, T> inactive,
        Func<IReadOnlyList<T>, CancellationToken, Task<ErrorOr<UpsertResult>>> upsert,
        CancellationToken cancellationToken)
    {
        // Keys compare ignoring case, and ToDictionaryAsync throws if two stored keys of this kind
        // differ only in case.
        var pushed = await db.PushedRecords
            .Where(r => r.Kind == kind)
            .ToDictionaryAsync(r => r.Key, StringComparer.OrdinalIgnoreCase, cancellationToken)
            .ConfigureAwait(false);

        var planned = new List<(string Key, string Hash, string? Detail, bool Active, T Item)>();
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var skipped = 0;
        foreach (var item in items)
        {
            var key = keyOf(item);
            // A repeated key keeps only its first item; later duplicates are neither pushed nor
            // counted as skipped.
            if (!present.Add(key))
            {
                continue;
            }

            var hash = Hash(item);
            // An item is skipped only if its stored row is active with the same hash, so an
            // inactive row with a matching hash is pushed again to reactivate it.
            if (pushed.TryGetValue(key, out var existing) && existing.IsActive && existing.Hash == hash)
            {
                skipped++;
                continue;
            }

            planned.Add((key, hash, detailOf(item), true, item));
        }

        foreach (var vanished in pushed.Values.Where(r => r.IsActive && !present.Contains(r.Key)).Select(r => r.Key).ToList())
        {
            // The caller builds the item sent for a deactivated key, while the previously stored
            // detail is kept.
            var item = inactive(vanished);
            planned.Add((vanished, Hash(item), pushed[vanished].Detail, false, item));
        }

        // For example, a BatchSize of 0 sends one item per call and 5000 is capped at 1000.
        var batchSize = Math.Clamp(options.CurrentValue.BatchSize, 1, 1_000);
        foreach (var batch in planned.Chunk(batchSize))
        {
            var outcome = await upsert(batch.Select(p => p.Item).ToList(), cancellationToken).ConfigureAwait(false);
            if (outcome.IsError)
            {
                // Batches saved before this one stay saved, yet the outcome reports zero upserted
                // and deactivated, with the error description as its message.
                if (outcome.FirstError.Code == "EInvoicing.NotSupported")
                {
                    await state.SetCapabilityAsync(endpoint, $"not available: {outcome.FirstError.Description}", cancellationToken).ConfigureAwait(false);
                    return new PushOutcome(kind, 0, 0, skipped, outcome.FirstError.Description);
                }

                return outcome.Errors;
            }

            // All records in one batch share a single PushedAtUtc value.
            var now = clock.GetUtcNow();
            foreach (var p in batch)
            {
                if (!pushed.TryGetValue(p.Key, out var record))
                {
                    record = new PushedRecord { Kind = kind, Key = p.Key };
                    db.PushedRecords.Add(record);
                    pushed[p.Key] = record;
                }

                record.Hash = p.Hash;
                record.Detail = p.Detail ?? string.Empty; // Detail is NOT NULL; a product with no fund stores ""
                record.IsActive = p.Active;
                record.PushedAtUtc = now;
            }

            // Saving after every batch means a later failure leaves earlier batches recorded, so
            // they are skipped on the next run.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        await state.SetCapabilityAsync(endpoint, "available", cancellationToken).ConfigureAwait(false);
        return new PushOutcome(kind, planned.Count(p => p.Active), planned.Count(p => !p.Active), skipped, null);
    }

    /// <summary>
    /// Only the first 16 bytes of the SHA-256 digest are kept, giving 32 hex characters.
    /// </summary>
    internal static string Hash<T>(T item) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(item, HashJson))), 0, 16);
}
