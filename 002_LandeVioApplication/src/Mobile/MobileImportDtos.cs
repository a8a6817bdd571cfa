using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LandeVio.Application.Mobile;

/// <summary>
/// One imported spreadsheet row.
/// Pure data — no domain references, no dbContext.
/// </summary>
public sealed record MobileImportRowDto(
    int       Index,
    string    Name,
    string    Barcode,
    string    Measurement,
    string    Category,
    string    Manufacturer,
    string    SupplierName,
    string    BatchNumber,
    decimal?  SalePrice,
    decimal?  PurchasePrice,
    decimal?  Quantity,
    DateOnly? Expiration,
    // Match resolution
    Guid?     MatchedProductId,
    string    MatchText,
    bool      IsReady,
    string    Status);

/// <summary>
/// Result of parsing an import file.
/// </summary>
public sealed record MobileImportParseResult(
    string                     SourceName,
    IReadOnlyList<MobileImportRowDto> Rows,
    IReadOnlyList<string>             Warnings,
    int                               ReadyCount);

/// <summary>
/// Apply request: which store + which rows to commit.
/// </summary>
public sealed record MobileImportApplyRequest(
    Guid                       StoreId,
    IReadOnlyList<MobileImportRowDto> Rows,
    bool                       CreatePayable = false,
    string?                    InvoiceNumber = null);

/// <summary>
/// Counts of what one apply changed. Rows that are not ready are not included in any count.
/// LotsTouched and SupplierItemsTouched count both created and updated records, so with a single
/// row they can each be 1 even when ProductsCreated and ProductsUpdated are both 0. Message is the
/// text shown to the user.
/// </summary>
public sealed record MobileImportApplyResult(
    int    ProductsCreated,
    int    ProductsUpdated,
    int    LotsTouched,
    int    SupplierItemsTouched,
    string Message);
