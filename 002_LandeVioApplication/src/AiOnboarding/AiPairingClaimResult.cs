/*
 * Immutable record holding an access token with its UTC expiry, store details, the user's display
 * name and a message.
 */
using LandeVio.Domain.Billing;

namespace LandeVio.Application.AiOnboarding;

public sealed record AiPairingClaimResult(
    string AccessToken,
    DateTimeOffset ExpiresAtUtc,
    Guid StoreId,
    string StoreName,
    string StoreAddress,
    string StorePhone,
    string UserDisplayName,
    string Message);
