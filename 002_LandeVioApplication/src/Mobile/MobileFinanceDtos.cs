/*
 * Immutable request and response records used to submit and return a store's finance entries from
 * mobile.
 */
namespace LandeVio.Application.Mobile;

public sealed record MobileFinanceEntryRequest(
    Guid StoreId,
    string Kind,
    string Category,
    decimal Amount,
    string? Note = null,
    DateTimeOffset? OccurredAtUtc = null);

/// <summary>
/// Unlike the request, this record always carries an id, a currency and a non-null time the entry
/// occurred.
/// </summary>
public sealed record MobileFinanceEntryDto(
    Guid Id,
    Guid StoreId,
    string Kind,
    string Category,
    decimal Amount,
    string Currency,
    string? Note,
    DateTimeOffset OccurredAtUtc);
