using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LandeVio.Domain.Security;

/// <summary>
/// One entry of the audit chain: Hash covers the event's fields and the previous event's hash, so
/// changing or dropping an earlier event breaks every later hash.
/// </summary>
public sealed record AuditEvent(
    Guid Id,
    Guid StoreId,
    Guid? UserId,
    Guid? SessionId,
    AuditAction Action,
    string EntityType,
    Guid? EntityId,
    DateTimeOffset OccurredAtUtc,
    string PayloadJson,
    string? PreviousHash,
    string Hash)
{
    public static AuditEvent Create(
        Guid storeId,
        Guid userId,
        Guid? sessionId,
        AuditAction action,
        string entityType,
        Guid entityId,
        DateTimeOffset occurredAtUtc,
        object payload,
        string? previousHash)
    {
        var id = Guid.NewGuid();
        var payloadJson = JsonSerializer.Serialize(payload);
        var material = string.Join('|', id, storeId, userId, sessionId, action, entityType, entityId, occurredAtUtc.ToString("O"), payloadJson, previousHash);
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        return new AuditEvent(id, storeId, userId, sessionId, action, entityType, entityId, occurredAtUtc, payloadJson, previousHash, hash);
    }
}
