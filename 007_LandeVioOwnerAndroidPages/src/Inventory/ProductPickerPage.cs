namespace LandeVio.Owner.Android.Pages.Inventory;

/// <summary>
/// Picks one product of the store's snapshot; the page closes before the choice is handed on.
/// </summary>
public sealed class ProductPickerPage : ContentPage
{
    private readonly Action<ProductDto> onPicked;
    private readonly List<ProductDto> products;
    private readonly VerticalStackLayout listHost = new() { Spacing = 8 };

    public ProductPickerPage(Action<ProductDto> onPicked)
    {
        this.onPicked = onPicked;
        var snapshots = AppServices.Get<SnapshotStore>();
        snapshots.TryLoadCached();
        products = snapshots.Products.OrderBy(p => p.NameRu).ToList();
        Title = "Выбор товара";
        BackgroundColor = Theme.Background;
        var search = UI.Entry("Поиск по названию или штрихкоду", string.Empty, false);
        search.TextChanged += (_, e) => Render(e.NewTextValue);
        Content = new ScrollView
        {
            Content = new VerticalStackLayout { Padding = new Thickness(16, 18), Spacing = 12, Children = { search, listHost } },
        };
        Render(null);
    }

    private void Render(string? filter)
    {
        listHost.Children.Clear();
        var text = filter?.Trim() ?? string.Empty;
        var shown = products.Where(p => text.Length == 0
            || p.NameRu.Contains(text, StringComparison.OrdinalIgnoreCase)
            || (p.Barcode?.Contains(text, StringComparison.Ordinal) ?? false)).ToList();
        if (shown.Count == 0)
        {
            listHost.Children.Add(new EmptyStateView(Icons.Inventory2, products.Count == 0
                ? "Товары не загружены. Войдите онлайн, чтобы получить каталог."
                : "Ничего не найдено."));
            return;
        }
        foreach (var product in shown)
            listHost.Children.Add(new ListRow(product.NameRu, product.Sku, value: Formats.MoneyText(Formats.PrimaryPrice(product)),
                onTap: () => _ = PickAsync(product), leading: new Avatar(product.NameRu, 40)));
    }

    private async Task PickAsync(ProductDto product)
    {
        await Navigation.PopAsync();
        onPicked(product);
    }
}
