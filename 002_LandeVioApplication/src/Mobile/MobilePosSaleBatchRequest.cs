/*
 * Records for uploading a batch of mobile point-of-sale sales for one store, each sale with its
 * lines and totals.
 */
using System;
using System.Collections.Generic;

namespace LandeVio.Application.Mobile;

public sealed record MobilePosSaleBatchRequest(
    Guid StoreId,
    IReadOnlyList<MobilePosSaleDto> Sales);

/// <summary>
/// Each sale carries its own StoreId; if omitted, Paid and Discount are zero and PaymentMethod is
/// Cash.
/// </summary>
public sealed record MobilePosSaleDto(
    Guid Id,
    Guid StoreId,
    DateTimeOffset CompletedAtUtc,
    IReadOnlyList<MobilePosSaleLineDto> Lines,
    decimal Total,
    Guid? SessionId = null,
    decimal Paid = 0,
    string PaymentMethod = "Cash",
    decimal Discount = 0);
