using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;

namespace LandeVio.App.WinUI;

/// <summary>
/// A product card of the till catalog and the products page. Warehouse cards are products with no
/// stock on the sales floor; they show the back-office quantity.
/// </summary>
public sealed partial class ProductRow
{
    private ProductRow(Product product, decimal quantity, bool isWarehouse)
    {
        Product = product;
        Quantity = quantity;
        IsWarehouse = isWarehouse;
    }

    public static ProductRow From(Product product, decimal quantity, bool isWarehouse = false) => new(product, quantity, isWarehouse);

    public Product Product { get; }
    public decimal Quantity { get; }
    public bool IsWarehouse { get; }
    public string Name => Product.NameRu;
    public string Category => Product.Category ?? string.Empty;
    public string ThumbnailText => string.IsNullOrWhiteSpace(Product.NameRu) ? "?" : Product.NameRu.Trim()[..1].ToUpperInvariant();
    public string ManufacturerText => Product.Manufacturer ?? string.Empty;
    public string StockText => $"Остаток: {MainWindow.FormatStockBreakdown(Product, Quantity)}";
    public string LocationText => IsWarehouse ? "На складе" : "На витрине";
    public Visibility LocationVisibility => IsWarehouse ? Visibility.Visible : Visibility.Collapsed;
    public Brush CardBackground => new SolidColorBrush(IsWarehouse ? ColorHelper.FromArgb(255, 255, 248, 235) : Colors.White);
    public Brush CardBorder => new SolidColorBrush(IsWarehouse ? ColorHelper.FromArgb(255, 240, 200, 140) : ColorHelper.FromArgb(255, 214, 226, 220));
    public bool IsFavorite => Product.IsFavorite;
    public string FavoriteGlyph => IsFavorite ? "\uE735" : "\uE734";
    public bool HasImage => !string.IsNullOrWhiteSpace(Product.ImagePath) && File.Exists(Product.ImagePath);
    public Visibility ImageVisibility => HasImage ? Visibility.Visible : Visibility.Collapsed;
    public Visibility ThumbnailVisibility => HasImage ? Visibility.Collapsed : Visibility.Visible;
    public ImageSource? ImageSource => HasImage ? new BitmapImage(new Uri(Product.ImagePath!)) : null;
    public string PriceText => $"{Product.BasePrice.Amount:0.00} TJS";
}

/// <summary>A line of the open receipt as the cart list shows it.</summary>
public sealed class CartRow
{
    private CartRow(SaleLine line, string unitName)
    {
        Line = line;
        QuantityText = $"{line.Quantity:0.###} {unitName}";
    }

    /// <summary>The unit is named as the product names it, or by its kind when the product is gone.</summary>
    public static CartRow From(SaleLine line, Product? product) =>
        new(line, product is null ? MainWindow.UnitLabel(line.Unit) : MainWindow.UnitDisplayName(product, line.Unit));

    public SaleLine Line { get; }
    public string Name => Line.ProductNameRu;
    public string QuantityText { get; }
    public string QuantityValueText => $"{Line.Quantity:0.###}";
    public string UnitPriceText => $"{Line.UnitPrice.Amount:0.00} TJS";
    public string KindText => Line.Kind switch
    {
        SaleLineKind.Return => "Возврат",
        SaleLineKind.OwnerWithdrawal => "Владельцу",
        SaleLineKind.WriteOff => "Списание",
        _ => "Продажа"
    };
    public string TotalText => $"{Line.LineTotal.Amount:0.00}";
}

/// <summary>
/// A receipt of the sales history. It counts as returned once every sold line has been returned
/// in full.
/// </summary>
public sealed class SaleSummaryRow
{
    public SaleSummaryRow(SaleTransaction sale)
    {
        Sale = sale;
    }

    public SaleTransaction Sale { get; }
    public SaleStatus Status
    {
        get
        {
            var sold = Sale.Lines.Where(x => x.Kind == SaleLineKind.Sale).ToList();
            return sold.Count > 0 && sold.All(x => x.RefundedQuantity >= x.Quantity) ? SaleStatus.Returned : SaleStatus.Completed;
        }
    }
    public string TimeText => Sale.CompletedAtUtc.LocalDateTime.ToString("dd.MM.yyyy HH:mm");
    public string ItemsText => string.Join(", ", Sale.Lines.Select(x => x.ProductNameRu));
    public string CountText => $"позиций {Sale.Lines.Count}";
    public string TotalText => $"{Sale.Total.Amount:0.00} {Sale.Total.Currency}";
}

/// <summary>A receipt of the history is completed, or returned once nothing of it is left to return.</summary>
public enum SaleStatus { Completed, Returned }

/// <summary>One sold line of a past receipt with what can still be returned of it.</summary>
public sealed class SaleHistoryRow
{
    public SaleHistoryRow(SaleTransaction sale, SaleLine line, decimal remainingQuantity)
    {
        Sale = sale;
        Line = line;
        RemainingQuantity = remainingQuantity;
    }

    public SaleHistoryRow(SaleTransaction sale, SaleLine line, Product? product, decimal remainingQuantity)
        : this(sale, line, remainingQuantity)
    {
        UnitName = product is null ? null : MainWindow.UnitDisplayName(product, line.Unit);
    }

    public SaleTransaction Sale { get; }
    public SaleLine Line { get; }
    public decimal RemainingQuantity { get; }
    private string? UnitName { get; }
    /// <summary>The receipt number is the start of the sale id, as the receipt shows it.</summary>
    public string Number => Sale.Id.ToString("N")[..8].ToUpperInvariant();
    /// <summary>A sale of this till records no customer.</summary>
    public string Client => "—";
    public string DisplayText =>
        $"{Sale.CompletedAtUtc.LocalDateTime:dd.MM.yyyy HH:mm} · чек {Number} · {Line.ProductNameRu} · доступно {RemainingQuantity:0.###} {UnitName ?? MainWindow.UnitLabel(Line.Unit)}";
}

/// <summary>A unit the product is sold in, named as the product names it.</summary>
public sealed class UnitChoice
{
    public UnitChoice(Product product, UnitKind unit)
    {
        Unit = unit;
        DisplayName = MainWindow.UnitDisplayName(product, unit);
    }

    public UnitKind Unit { get; }
    public string DisplayName { get; }
}
