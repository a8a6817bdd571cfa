using System;
using System.Collections.Generic;

namespace LandeVio.Application.Mobile;

/// <summary>
/// Одна <b>не-базовая, но продающаяся</b> единица строки приёмки — например «Блок».
/// </summary>
public sealed record MobileStockIntakeUnit(string Name, decimal FactorToBase, decimal Price, bool IsSellable = true);

/// <summary>
/// Одна строка мобильной приёмки.
/// </summary>
public sealed record MobileStockIntakeRow(
    string Name,
    decimal SalePrice,
    decimal Quantity,
    DateOnly? Expiration,
    string? Barcode = null,
    string? Category = null,
    string BaseUnitName = "Штука",
    decimal? CostPrice = null,
    string? BatchNumber = null,
    IReadOnlyList<MobileStockIntakeUnit>? Units = null,
    Guid? ProductId = null,
    bool ToSalesFloor = false);

/// <summary>
/// Чистые данные приёмки без нативных API, базы и аутентификации.
/// </summary>
public sealed record MobileStockIntakeRequest(
    Guid StoreId,
    IReadOnlyList<MobileStockIntakeRow> Rows,
    Guid? IntakeId = null);

/// <summary>
/// Totals returned after an intake. Being a record, it compares by value, but ProductIds is a list,
/// and record equality compares lists by reference. So two results holding the same ids in separate
/// list instances are not equal. Compare the ids themselves when that matters.
/// </summary>
public sealed record MobileStockIntakeResult(
    int ProductsCreated,
    int ProductsUpdated,
    int LotsCreated,
    string Message,
    IReadOnlyList<Guid> ProductIds);
