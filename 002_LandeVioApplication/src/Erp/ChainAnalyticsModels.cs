/*
 * Immutable positional records carry chain analytics: per-store figures, plus a chain-wide summary
 * with totals, best and worst store fields and the store rows.
 */
namespace LandeVio.Application.Erp;

public sealed record ChainStoreSummaryDto(
    Guid StoreId,
    string Name,
    string Type,
    decimal RevenueToday,
    decimal RevenuePeriod,
    int ReceiptsCount,
    int LowStockCount,
    int ExpiringSoonCount,
    int StaffCount);

/// <summary>
/// Best and worst store IDs are nullable, but their names and revenues are not, so those fields
/// hold values even when no ID is set.
/// </summary>
public sealed record ChainSummaryDto(
    int StoreCount,
    int PeriodDays,
    decimal TotalRevenueToday,
    decimal TotalRevenuePeriod,
    int TotalReceipts,
    int ChainLowStockCount,
    int ChainExpiringSoonCount,
    int TotalStaff,
    Guid? BestStoreId,
    string BestStoreName,
    decimal BestStoreRevenue,
    Guid? WorstStoreId,
    string WorstStoreName,
    decimal WorstStoreRevenue,
    IReadOnlyList<ChainStoreSummaryDto> Stores);
