/*
 * Holds a business's link with its creation, refresh and revocation times.
 */
namespace LandeVio.Domain.Integration;

public sealed record HubLink(
    Guid Id,
    Guid BusinessId,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? LastRefreshedAtUtc,
    DateTimeOffset? RevokedAtUtc);
