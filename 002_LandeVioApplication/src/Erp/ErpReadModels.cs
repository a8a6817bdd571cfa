/*
 * Immutable positional records with value equality that hold rows of store data, completed sales,
 * product quantity and revenue, and hourly visitor counts, all keyed by StoreId.
 */
namespace LandeVio.Application.Erp;

public sealed record ErpAnalyticsStoreRow(Guid StoreId, string Name, string Type);

public sealed record ErpAnalyticsSaleRow(Guid StoreId, Guid CashierId, DateTimeOffset CompletedAtUtc, decimal Total);

public sealed record ErpAnalyticsProductRow(Guid StoreId, Guid ProductId, string Name, decimal Qty, decimal Revenue);

public sealed record ErpAnalyticsVisitorRow(Guid StoreId, DateTimeOffset HourUtc, int VisitorsIn);
