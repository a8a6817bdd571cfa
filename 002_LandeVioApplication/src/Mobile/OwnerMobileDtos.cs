/*
 * Immutable positional records that shape responses for an owner-facing mobile client: a login
 * result, then summary, home and sales views built from nested DTOs imported from the billing and
 * ERP namespaces. They hold no logic, so callers must supply every field at construction.
 */
using LandeVio.Application.Billing;
using LandeVio.Application.Erp;

namespace LandeVio.Application.Mobile;

public sealed record OwnerMobileLoginResult(
    string AccessToken,
    BusinessDto Business,
    Guid StoreId,
    string OwnerName,
    string Message);

public sealed record OwnerMobileSummaryDto(
    DateTimeOffset GeneratedAtUtc,
    ErpDashboardSummaryDto Dashboard,
    IReadOnlyList<SyncHealthDto> SyncHealth,
    IReadOnlyList<OwnerMobileStoreStatusDto> Stores,
    IReadOnlyList<OwnerMobileStaffStatusDto> Staff);

/// <summary>
/// The home and sales views share the metric type and carry Period as free text, which nothing here
/// checks.
/// </summary>
public sealed record OwnerMobileHomeDto(
    DateTimeOffset GeneratedAtUtc,
    string Period,
    OwnerMobileMetricDto Metrics,
    IReadOnlyList<OwnerMobileAlertDto> Alerts,
    IReadOnlyList<OwnerMobileStaffStatusDto> Staff,
    IReadOnlyList<OwnerMobileStoreStatusDto> Stores);

public sealed record OwnerMobileSalesDto(
    DateTimeOffset GeneratedAtUtc,
    string Period,
    OwnerMobileMetricDto Metrics,
    IReadOnlyList<OwnerMobileTrendPointDto> Trend,
    IReadOnlyList<OwnerMobileTopProductDto> TopProducts,
    IReadOnlyList<OwnerMobileCashierSalesDto> Cashiers);
