/*
 * Builds pending SyncOutboxEvent records for mobile sync, serializing each payload as JSON and
 * deriving an idempotency key prefixed mobile.
 */
using System.Security.Cryptography;
using System.Text.Json;
using LandeVio.Domain.Sync;

namespace LandeVio.Application.Mobile;

public static class MobileSyncEventFactory
{
    /// <summary>
    /// With stableIdempotencyKey the key is mobile- plus the seed, so repeated calls share it;
    /// otherwise Unix milliseconds are appended, so seed catalog at 1000 ms gives
    /// mobile-catalog-1000.
    /// </summary>
    public static SyncOutboxEvent ReferenceDataChanged(
        Guid storeId,
        ReferenceDataSnapshot updated,
        string idempotencySeed,
        DateTimeOffset nowUtc,
        bool stableIdempotencyKey = false)
    {
        var payload = JsonSerializer.Serialize(updated);
        return new SyncOutboxEvent(
            Guid.NewGuid(),
            storeId,
            Guid.NewGuid(),
            Domain.SyncEventType.ProductUpsert,
            nameof(ReferenceDataSnapshot),
            storeId,
            payload,
            stableIdempotencyKey ? "mobile-" + idempotencySeed : $"mobile-{idempotencySeed}-{nowUtc.ToUnixTimeMilliseconds()}",
            Domain.SyncEventStatus.Pending,
            nowUtc);
    }

    public static SyncOutboxEvent InventoryAdjustment(
        Guid movementId,
        Guid storeId,
        Guid? userId,
        MobileInventoryAdjustRequest request,
        DateTimeOffset nowUtc)
    {
        // Blank reasons default to Correction and a null note becomes empty text, so both fields
        // are always strings.
        var body = JsonSerializer.Serialize(new
        {
            movementId,
            storeId,
            productId = request.ProductId,
            lotId = request.LotId,
            quantityDeltaBase = request.QuantityDeltaBase,
            reason = string.IsNullOrWhiteSpace(request.Reason) ? "Correction" : request.Reason.Trim(),
            referenceId = (Guid?)null,
            userId,
            occurredAtUtc = nowUtc,
            note = request.Note ?? string.Empty
        });
        // The movement id is the event id and, without hyphens, the key suffix, so rebuilding the
        // event for one movement repeats the key.
        return new SyncOutboxEvent(
            movementId,
            storeId,
            Guid.NewGuid(),
            Domain.SyncEventType.InventoryChanged,
            "InventoryMovement",
            movementId,
            body,
            $"mobile-adjust-{movementId:N}",
            Domain.SyncEventStatus.Pending,
            nowUtc);
    }
}
