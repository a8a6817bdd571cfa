/*
 * Immutable positional records carrying mobile inventory-adjustment, stock-move and customer-debt
 * data; being records, they compare by value.
 */
using System;

namespace LandeVio.Application.Mobile;

/// <summary>
/// Reason defaults to "Correction", and Note and MovementId default to null.
/// </summary>
public sealed record MobileInventoryAdjustRequest(
    Guid StoreId,
    Guid ProductId,
    Guid LotId,
    decimal QuantityDeltaBase,
    string Reason = "Correction",
    string? Note = null,
    Guid? MovementId = null);

public sealed record MobileInventoryAdjustResult(Guid MovementId, string Message);

public sealed record MobileStockMoveResult(decimal MovedQuantity, string Message);

/// <summary>
/// DueDate and DaysOverdue default to null, so the first eleven values alone build a debt.
/// </summary>
public sealed record MobileCustomerDebtDto(
    Guid Id,
    Guid StoreId,
    string StoreName,
    string DebtorName,
    string? DebtorPhone,
    decimal OriginalAmount,
    decimal PaidAmount,
    decimal RemainingAmount,
    string Currency,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    DateOnly? DueDate = null,
    int? DaysOverdue = null);

/// <summary>
/// SaleId, Note and DueDate are optional and default to null.
/// </summary>
public sealed record MobileCreateDebtRequest(
    Guid StoreId,
    string DebtorName,
    string? DebtorPhone,
    decimal Amount,
    Guid? SaleId = null,
    string? Note = null,
    DateOnly? DueDate = null);
