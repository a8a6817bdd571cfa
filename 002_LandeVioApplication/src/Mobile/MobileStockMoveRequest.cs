/*
 * Carries a request to move a quantity of one product between two locations in a store, with an
 * optional move identifier.
 */
using System;

namespace LandeVio.Application.Mobile;

public sealed record MobileStockMoveRequest(
    Guid StoreId,
    Guid ProductId,
    decimal Quantity,
    int FromLocation,
    int ToLocation,
    Guid? MoveId = null);
