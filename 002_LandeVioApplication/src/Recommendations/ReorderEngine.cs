/*
 * Builds one reorder suggestion per product from stock lots, active supplier offers and daily
 * sales, using the fixed pipeline DemandForecast.Compute then ReorderPlanner.Plan. Lots and offers
 * are first indexed by product id, with one chosen offer kept per product. Each product is then
 * forecast and planned on its own. Products with neither stock nor sales history are skipped. The
 * result follows the order of the products list.
 */
using LandeVio.Domain.Inventory;

namespace LandeVio.Application.Recommendations;

/// <summary>
/// Движок рекомендаций дозаказа.
///
/// Pipeline (детерминированный, без внешних зависимостей):
/// 1. <see cref="DemandForecast"/> — прогноз спроса, дисперсия, сезонность.
/// 2. <see cref="ReorderPlanner"/> — расчёт заказа: срок годности, MOQ, кратность упаковки,
///    скор срочности и приоритет.
/// </summary>
public static class ReorderEngine
{
    /// <summary>
    /// Строит рекомендации по продуктам, партиям и предложениям поставщиков
    /// на логике <see cref="DemandForecast"/> + <see cref="ReorderPlanner"/>.
    /// </summary>
    public static IReadOnlyList<ReorderSuggestion> Build(
        IReadOnlyList<Product> products,
        IReadOnlyList<Supplier> suppliers,
        IReadOnlyList<SupplierCatalogItem> supplierItems,
        IReadOnlyList<InventoryLot> lots,
        IReadOnlyDictionary<Guid, IReadOnlyList<DailySalesPoint>> salesByProduct,
        ReorderPolicy policy,
        DateOnly asOf,
        string? baseCurrency = null)
    {
        // A null policy falls back to ReorderPolicy.Default, and a null or blank currency falls
        // back to "TJS".
        policy ??= ReorderPolicy.Default;
        baseCurrency = string.IsNullOrWhiteSpace(baseCurrency) ? "TJS" : baseCurrency!;

        // ToDictionary throws if two suppliers share an Id.
        var supplierLookup = suppliers.ToDictionary(s => s.Id, s => s.Name);
        // Only lots with positive quantity count, so empty or negative lots affect neither stock
        // nor the lot views passed to the planner.
        var lotsByProduct = lots
            .Where(l => l.QuantityBase > 0)
            .GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<InventoryLot>)g.ToList());
        // Inactive offers are dropped first, so a product whose offers are all inactive gets no
        // offer at all.
        var offersByProduct = supplierItems
            .Where(i => i.IsActive)
            .GroupBy(i => i.ProductId)
            .ToDictionary(g => g.Key, g => PickCheapestSupplier(g, baseCurrency));

        var result = new List<ReorderSuggestion>();

        foreach (var product in products)
        {
            var productLots = lotsByProduct.TryGetValue(product.Id, out var ls)
                ? ls
                : Array.Empty<InventoryLot>();

            double stockBase = productLots.Sum(l => (double)l.QuantityBase);

            var sales = salesByProduct.TryGetValue(product.Id, out var ss)
                ? ss
                : Array.Empty<DailySalesPoint>();

            // A product with no stock and no sales has nothing to forecast or cover, so it gets no
            // suggestion.
            if (stockBase <= 0 && sales.Count == 0)
                continue;

            var forecast = DemandForecast.Compute(
                sales,
                asOf,
                0.3,
                90,
                14,
                28,
                14,
                8,
                0.15,
                180);

            // Without an offer, SupplierId and SupplierName stay null and UnitPrice becomes 0.
            offersByProduct.TryGetValue(product.Id, out var offer);
            // OnOrderBase, MinOrderQty and PackSizeBase are fixed at 0, 1 and 1 here, and lead
            // time comes only from the policy.
            var input = new ReorderInput(
                product.Id,
                product.NameRu,
                offer?.SupplierId,
                offer is not null && supplierLookup.TryGetValue(offer.SupplierId, out var name) ? name : null,
                forecast,
                stockBase,
                productLots.Select(l => new ReorderLotView(l.ExpirationDate, (double)l.QuantityBase)).ToList(),
                OnOrderBase: 0,
                LeadTimeDays: policy.DefaultLeadTimeDays,
                MinOrderQty: 1,
                UnitPrice: offer is null ? 0 : (double)offer.PurchasePrice.Amount,
                PackSizeBase: 1);

            result.Add(ReorderPlanner.Plan(input, policy, asOf));
        }

        return result;
    }

    private static SupplierCatalogItem PickCheapestSupplier(
        IEnumerable<SupplierCatalogItem> offers,
        string baseCurrency)
    {
        // Amounts in different currencies are never compared. With base TJS absent and offers of
        // USD 10 and EUR 12, EUR sorts first, so the EUR 12 offer wins.
        var list = offers as IReadOnlyList<SupplierCatalogItem> ?? offers.ToList();
        var hasBase = list.Any(i => string.Equals(i.PurchasePrice.Currency, baseCurrency, StringComparison.OrdinalIgnoreCase));
        var currency = hasBase
            ? baseCurrency
            : list.Select(i => i.PurchasePrice.Currency).OrderBy(c => c, StringComparer.OrdinalIgnoreCase).First();

        // Ties on amount fall to the lowest Id, so the same inputs always pick the same offer.
        return list
            .Where(i => string.Equals(i.PurchasePrice.Currency, currency, StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => i.PurchasePrice.Amount)
            .ThenBy(i => i.Id)
            .First();
    }
}
