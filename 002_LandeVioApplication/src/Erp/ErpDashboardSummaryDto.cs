/*
 * Holds one dashboard snapshot as an immutable record: store, staff, stock and money figures plus
 * notification messages.
 */
using System.Text.Json;
using LandeVio.Domain.Network;

namespace LandeVio.Application.Erp;

/// <summary>
/// MonthlyPayroll defaults to null, so callers may leave it out.
/// </summary>
public sealed record ErpDashboardSummaryDto(
    int TotalStores,
    int TotalEmployees,
    int UnsyncedStores,
    int ExpiredGoodsBatches,
    decimal SupplierDebt,
    decimal WarehouseBalance,
    decimal Revenue,
    decimal EstimatedProfit,
    IReadOnlyList<string> Notifications,
    decimal? MonthlyPayroll = null);
