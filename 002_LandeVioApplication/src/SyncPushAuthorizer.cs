/*
 * Decides whether a device may push queued outbox events. Each event's target stores are gathered
 * from its envelope store id and, when the payload is a JSON object, from its top-level and
 * checkpoint store id fields. Each target is then checked against the caller's role, own store and
 * business. FindUnauthorizedEvents and DistinctTargetStores both build on ResolveTargetStores. The
 * store-to-business lookup is supplied by the caller as a callback, so the class holds no state.
 */
using System.Text.Json;
using LandeVio.Domain;
using LandeVio.Domain.Sync;

namespace LandeVio.Application;

/// <summary>
/// A pushed outbox event rejected because it targets a store the caller may not push for.
/// </summary>
public sealed record SyncEventRejection(Guid EventId, string IdempotencyKey, SyncEventType Type, Guid StoreId)
{
    public string Describe() =>
        $"Event {EventId} ({Type}, key '{IdempotencyKey}') targets store {StoreId} outside the caller's business.";
}

/// <summary>
/// Resolves which stores a queued outbox event mutates and whether the authenticated caller may push it.
/// </summary>
public static class SyncPushAuthorizer
{
    /// <summary>
    /// Collects candidate store ids from the envelope <c>StoreId</c> and well-known payload fields
    /// (<c>StoreId</c>, <c>Checkpoint.StoreId</c>) using case-insensitive property matching.
    /// </summary>
    public static IReadOnlyCollection<Guid> ResolveTargetStores(SyncOutboxEvent evt)
    {
        // A set, so a payload repeating the envelope store adds no duplicate; e.g. envelope C,
        // payload StoreId A and Checkpoint.StoreId B yield {C, A, B}.
        var ids = new HashSet<Guid>();
        // The envelope store always counts; Guid.Empty (no store) stays in the set, so the event is
        // rejected.
        ids.Add(evt.StoreId);

        if (string.IsNullOrWhiteSpace(evt.PayloadJson))
        {
            return ids;
        }

        try
        {
            using var doc = JsonDocument.Parse(evt.PayloadJson);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return ids;
            }

            // Only a JSON string that parses as a Guid counts; a number, null or malformed string
            // adds nothing and raises no error.
            if (TryReadGuid(root, "StoreId", out var topStore))
            {
                ids.Add(topStore);
            }

            if (TryReadObject(root, "Checkpoint", out var checkpoint) &&
                TryReadGuid(checkpoint, "StoreId", out var cpStore))
            {
                ids.Add(cpStore);
            }
        }
        catch (JsonException)
        {
            // Unknown/unparseable payloads resolve only from the envelope StoreId.
        }

        return ids;
    }

    public static IReadOnlyCollection<Guid> DistinctTargetStores(IReadOnlyList<SyncOutboxEvent> events)
    {
        var all = new HashSet<Guid>();
        foreach (var evt in events)
        {
            foreach (var store in ResolveTargetStores(evt))
            {
                // Guid.Empty is dropped here, unlike in ResolveTargetStores, so the result lists
                // only real stores.
                if (store != Guid.Empty)
                {
                    all.Add(store);
                }
            }
        }

        return all;
    }

    public static IReadOnlyList<SyncEventRejection> FindUnauthorizedEvents(
        IReadOnlyList<SyncOutboxEvent> events,
        SyncPushAuthorization authorization,
        Func<Guid, Guid?> businessOfStore)
    {
        var rejections = new List<SyncEventRejection>();
        foreach (var evt in events)
        {
            foreach (var store in ResolveTargetStores(evt))
            {
                if (!IsStoreAllowed(store, authorization, businessOfStore))
                {
                    rejections.Add(new SyncEventRejection(evt.Id, evt.IdempotencyKey, evt.Type, store));
                    // One rejection per event is enough: the loop stops at the first disallowed
                    // store it meets, and that event's remaining targets go unchecked.
                    break;
                }
            }
        }

        return rejections;
    }

    public static bool IsStoreAllowed(
        Guid storeId,
        SyncPushAuthorization authorization,
        Func<Guid, Guid?> businessOfStore)
    {
        if (storeId == Guid.Empty)
        {
            return false;
        }

        // Employees are refused for every store, their own included, because this check comes
        // before the own-store match.
        if (authorization.CallerRole == UserRole.Employee)
        {
            return false;
        }

        if (storeId == authorization.CallerStoreId)
        {
            return true;
        }

        // Store-scoped roles may only push for their own store.
        var role = authorization.CallerRole;
        if (role is UserRole.StoreManager or UserRole.Cashier)
        {
            return false;
        }

        // Remaining roles may push for another store only when the callback maps it to the
        // caller's business; a store the callback cannot map (null) is refused.
        var storeBusiness = businessOfStore(storeId);
        return storeBusiness is not null && storeBusiness == authorization.BusinessId;
    }

    private static bool TryReadGuid(JsonElement element, string propertyName, out Guid value)
    {
        if (TryReadProperty(element, propertyName, out var prop) &&
            prop.ValueKind == JsonValueKind.String &&
            Guid.TryParse(prop.GetString(), out value))
        {
            return true;
        }

        value = Guid.Empty;
        return false;
    }

    private static bool TryReadObject(JsonElement element, string propertyName, out JsonElement value)
    {
        if (TryReadProperty(element, propertyName, out value) &&
            value.ValueKind == JsonValueKind.Object)
        {
            return true;
        }

        value = default;
        return false;
    }

    private static bool TryReadProperty(JsonElement element, string propertyName, out JsonElement value)
    {
        // Exact-name lookup comes first. The scan below then takes the first property, in document
        // order, whose name matches ignoring case, so "storeid" or "STOREID" also count.
        if (element.TryGetProperty(propertyName, out value))
        {
            return true;
        }

        foreach (var prop in element.EnumerateObject())
        {
            if (prop.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = prop.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
