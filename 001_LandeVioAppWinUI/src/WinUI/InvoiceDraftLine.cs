using LandeVio.Domain;
using LandeVio.Domain.Inventory;

namespace LandeVio.App.WinUI;

/// <summary>
/// A draft line of a purchase invoice: PackageQuantity packages at PurchasePackagePrice, which make
/// QuantityBase base units at PurchaseUnitCost each.
/// </summary>
public sealed record InvoiceDraftLine(
    Product Product,
    Supplier Supplier,
    decimal PackageQuantity,
    decimal QuantityBase,
    string BatchNumber,
    DateOnly? ExpirationDate,
    Money PurchasePackagePrice,
    Money PurchaseUnitCost,
    Money SalePrice,
    int? PackageCount,
    Money? PieceSalePrice)
{
    public Money ExpectedAmount => PurchasePackagePrice * PackageQuantity;
}

public static class MoneySums
{
    /// <summary>Adds the amounts up; mixed currencies are refused as Money refuses them.</summary>
    public static Money Sum<T>(this IEnumerable<T> source, Func<T, Money> selector)
        => source.Select(selector).Aggregate((sum, amount) => sum + amount);
}
