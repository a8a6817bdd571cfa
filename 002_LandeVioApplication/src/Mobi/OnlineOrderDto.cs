/*
 * Immutable record bundling an online order's store details, status, contact fields, optional
 * decline reason, total, timestamps and line items.
 */
using System;
using System.Collections.Generic;

namespace LandeVio.Application.Mobi;

public sealed record OnlineOrderDto(Guid Id, Guid StoreId, string StoreName, string? StorePhone, string Status, string ContactName, string? Phone, string? Address, string? Comment, string? DeclineReason, decimal Total, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc, IReadOnlyList<OnlineOrderLineDto> Lines);
