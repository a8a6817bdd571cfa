/*
 * Immutable record shapes for an owner-facing mobile view of staff sessions, inventory alerts,
 * debts and general alerts, with no behavior of their own. Each top-level snapshot pairs a
 * GeneratedAtUtc timestamp with read-only lists of row records.
 */
namespace LandeVio.Application.Mobile;

public sealed record OwnerMobileStaffStatusDto(int UserId, string FullName, string Email, bool HasActiveSession, string SessionStatus, DateTimeOffset? LastActivityAtUtc, string? CurrentShiftNumber);

public sealed record OwnerMobileStaffDto(DateTimeOffset GeneratedAtUtc, string Period, IReadOnlyList<OwnerMobileStaffStatusDto> Staff);

public sealed record OwnerMobileStockAlertDto(int ProductId, string Name, string? Category, string? ImageUrl, decimal CurrentQuantity, decimal? MinimumStock);

public sealed record OwnerMobileExpiryAlertDto(int ProductId, string Name, string? Category, string? ImageUrl, int BatchId, string BatchNumber, DateTime? ExpiryDate);

/// <summary>
/// Low and out-of-stock lists share one row type, as do expiring and expired lists, so a row's
/// category is given by the list it sits in, not by any field.
/// </summary>
public sealed record OwnerMobileInventoryDto(DateTimeOffset GeneratedAtUtc, IReadOnlyList<OwnerMobileStockAlertDto> LowStock, IReadOnlyList<OwnerMobileStockAlertDto> OutOfStock, IReadOnlyList<OwnerMobileExpiryAlertDto> ExpiringSoon, IReadOnlyList<OwnerMobileExpiryAlertDto> Expired);

public sealed record OwnerMobileDebtRowDto(int Id, string Name, decimal OutstandingAmount, DateTime? LastSaleDate, int? Age);

/// <summary>
/// A single Currency string applies to both totals and every debt row.
/// </summary>
public sealed record OwnerMobileFinanceDto(DateTimeOffset GeneratedAtUtc, decimal CustomerDebtTotal, decimal SupplierDebtTotal, string Currency, IReadOnlyList<OwnerMobileDebtRowDto> CustomerDebts, IReadOnlyList<OwnerMobileDebtRowDto> SupplierDebts);

/// <summary>
/// ActionParameters is optional and defaults to null; its values may also be null.
/// </summary>
public sealed record OwnerMobileAlertDto(string Type, string Severity, string Title, string Message, string? ActionRoute, string Source, IDictionary<string, string?>? ActionParameters = null);

public sealed record OwnerMobileAlertsDto(DateTimeOffset GeneratedAtUtc, IReadOnlyList<OwnerMobileAlertDto> Alerts);
