using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;

namespace LandeVio.App.WinUI;

/// <summary>A lot of the stock list; the texts come ready from RefreshAll.</summary>
public sealed record InventoryRow(InventoryLot Lot, Product Product, string Batch, string Expiration, string Quantity, string Measurements)
{
    public string ProductName => Product.NameRu;
}

/// <summary>A product's stock split between the warehouse and the sales floor.</summary>
public sealed record StockLocationRow(Product Product, decimal Total, decimal Warehouse, decimal Floor)
{
    public string NameText => Product.NameRu;
    public string TotalText => $"Всего: {MainWindow.FormatStockBreakdown(Product, Total)}";
    public string WarehouseText => $"Склад: {MainWindow.FormatStockBreakdown(Product, Warehouse)}";
    public string FloorText => $"Зал: {MainWindow.FormatStockBreakdown(Product, Floor)}";
    /// <summary>An empty sales floor is shown in amber, so the goods still to be put out stand out.</summary>
    public Brush FloorBrush => new SolidColorBrush(Floor > 0m ? ColorHelper.FromArgb(255, 22, 128, 61) : ColorHelper.FromArgb(255, 180, 83, 9));
}

/// <summary>A supplier with the number of its active price-list items.</summary>
public sealed record SupplierRow(Supplier Supplier, int ItemCount)
{
    public string Name => Supplier.Name;
    public string DetailText => string.Join(" · ", new[] { Supplier.Phone, Supplier.ContactPerson, $"товаров: {ItemCount}" }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public string DisplayText => $"{Name} · {DetailText}";
}

/// <summary>One item of a supplier's price list.</summary>
public sealed record SupplierItemRow(Supplier Supplier, SupplierCatalogItem Item)
{
    public string ProductName => Item.ProductNameRu;
    public string SupplierName => Supplier.Name;
    public string PurchasePriceText => $"{Item.PurchasePrice.Amount:0.00} {Item.PurchasePrice.Currency}";
    public string DisplayText => $"{ProductName} · {PurchasePriceText}";
}

/// <summary>A purchase invoice with its total cost and the base units it brought in.</summary>
public sealed record PurchaseRow(PurchaseInvoice Invoice, string SupplierText, decimal Total, decimal Units)
{
    public string DateText => Invoice.InvoiceDate.ToString("dd.MM.yyyy");
    public string NumberText => $"№ {Invoice.Number}";
    public string LinesText => $"строк: {Invoice.Lines.Count}, ед.: {Units:0.###}";
    public string TotalText => $"{Total:0.00} TJS";
}

/// <summary>A move between the warehouse and the sales floor.</summary>
public sealed record TransferRow(StockTransfer Transfer)
{
    public string DateText => Transfer.CreatedAtUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    public string ProductName => Transfer.ProductNameRu;
    public string RouteText => $"{LocationText(Transfer.FromLocation)} → {LocationText(Transfer.ToLocation)}";
    public string QuantityText => $"{Transfer.QuantityBase:0.###}";
    public string StatusText => Transfer.Status switch
    {
        TransferStatus.Completed or TransferStatus.Confirmed or TransferStatus.Received => "Выполнено",
        TransferStatus.Cancelled or TransferStatus.Rejected => "Отменено",
        TransferStatus.Draft => "Черновик",
        _ => "В пути"
    };

    private static string LocationText(StockLocation location) => location == StockLocation.Floor ? "Торговый зал" : "Склад";
}

/// <summary>One metric of two compared products, with each side's bar length in percent.</summary>
public sealed record ComparisonMetricRow(
    string Metric,
    string FirstLabel,
    string SecondLabel,
    string FirstValue,
    string SecondValue,
    string WinnerText,
    double FirstPercent,
    double SecondPercent,
    string Recommendation);

/// <summary>
/// One unit of a product in the measurement editor. Unit is the product's own unit with these
/// values, so removing it from the product's list removes that very unit.
/// </summary>
public sealed record MeasurementRow(
    Product Product,
    string Label,
    Money Price,
    string PriceLabel,
    bool IsSellable,
    string DisplayName,
    string BaseUnitName,
    string BaseUnitCode,
    decimal ConversionToBase)
{
    public ProductUnit Unit => Product.Units.First(unit =>
        unit.DisplayNameRu == DisplayName && unit.SalePrice == Price && unit.IsSellable == IsSellable && unit.ConversionToBase == ConversionToBase);

    public string DisplayText => $"{Label} = {ConversionToBase:0.###} {BaseUnitName} · {PriceLabel}: {Price.Amount:0.00} {Price.Currency}{(IsSellable ? string.Empty : " · не на кассе")}";
}

/// <summary>A lot in stock that can go back to the supplier.</summary>
public sealed record SupplierReturnLotRow(InventoryLot Lot, Product? Product)
{
    public string ProductName => Product?.NameRu ?? "Товар";
    public string ExpiryText => MainWindow.FormatExpirationDate(Lot.ExpirationDate);
    public string DisplayText => $"{ProductName} · партия {Lot.BatchNumber ?? "—"} · срок {ExpiryText} · остаток {Lot.QuantityBase:0.###} · {Lot.UnitCost.Amount:0.00} {Lot.UnitCost.Currency}";
}

/// <summary>A supplier's price for the product picked in the purchase-invoice dialog.</summary>
public sealed record SupplierOfferChoice(Supplier Supplier, SupplierCatalogItem Item)
{
    public string DisplayText => $"{Supplier.Name} · {Item.PurchasePrice.Amount:0.00} {Item.PurchasePrice.Currency}";
}

/// <summary>A product the purchase-invoice dialog offers.</summary>
public sealed record InvoiceProductChoice(Product Product)
{
    public string DisplayText => string.Join(" · ", new[] { Product.NameRu, Product.Barcode, Product.Manufacturer }.Where(x => !string.IsNullOrWhiteSpace(x)));
}

/// <summary>A draft line as the invoice dialog lists it.</summary>
public sealed record InvoiceDraftLineRow(InvoiceDraftLine Line)
{
    public string DisplayText =>
        $"{Line.Product.NameRu} · {Line.Supplier.Name} · {Line.PackageQuantity:0.###} × {Line.PurchasePackagePrice.Amount:0.00} = {Line.ExpectedAmount.Amount:0.00} {Line.ExpectedAmount.Currency} · партия {Line.BatchNumber}{(Line.ExpirationDate is { } date ? $" · до {date:dd.MM.yyyy}" : string.Empty)}";
}

/// <summary>
/// A name the new-product dialog suggests: an entry of the shared catalog (CatalogItem set) or a
/// product the store already has.
/// </summary>
public sealed record CatalogSuggestion(string Name, string PriceText, SupplierCatalogItem? CatalogItem = null)
{
    public override string ToString() => string.IsNullOrWhiteSpace(PriceText) ? Name : $"{Name} · {PriceText} TJS";
}

/// <summary>A picked product photo, copied into the local cache until the product is saved.</summary>
public sealed record ProductImageRecord(string CachedPath);
