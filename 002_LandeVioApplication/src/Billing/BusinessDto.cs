/*
 * Immutable record carrying a business's identity, owner contact details, suspension flag and
 * creation time.
 */
namespace LandeVio.Application.Billing;

public sealed record BusinessDto(
    Guid Id,
    string Name,
    string OwnerName,
    string OwnerEmail,
    bool IsSuspended,
    DateTimeOffset CreatedAtUtc);
