using LandeVio.Domain.Inventory;

namespace LandeVio.App.WinUI;

// Строки навигации и главной панели.
public sealed record NavItemRow(string Tag, string Label);

public sealed record DashboardMetricRow(string Title, string Value, string Detail, string Kind);

public sealed record DashboardTableRow(string? First, string? Second, string Third, string Fourth);

/// <summary>
/// A product on the sales floor whose nearest dated lot runs out within 90 days.
/// </summary>
public sealed record ExpiryReminderRow(Product Product, InventoryLot Lot, decimal FloorQuantity, int DaysLeft)
{
    public Guid ProductId => Product.Id;
    public string ProductName => Product.NameRu;
    public string ExpiryText => MainWindow.FormatExpirationDate(Lot.ExpirationDate);
    public string QuantityText => $"в зале {FloorQuantity:0.###}";
    public string DaysText => DaysLeft == 0 ? "истекает сегодня" : $"осталось {DaysLeft} дн.";
}
