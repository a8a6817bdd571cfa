/*
 * Builds the window's ListView controls in code and binds each one's ItemsSource one-way to a
 * collection property of the window, identified by name. It also declares small private row and
 * result types for the rest of the window. CreateBoundLists must run before any of these list
 * fields are read.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using LandeVio.Application.Catalog;
using LandeVio.Application.Importing;
using LandeVio.Application.Recommendations;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each field holds null! until CreateBoundLists assigns it.
    /// </summary>
    private ListView _auditRowsList = null!;
    private ListView _cashierAnalyticsList = null!;
    private ListView _specialOperationList = null!;
    private ListView _activeCashierList = null!;
    private ListView _analyticsCardsList = null!;
    private ListView _compareMetricList = null!;
    private ListView _analyticsSpecialOperationList = null!;
    private ListView _expiryRiskList = null!;
    private ListView _supplierSalesList = null!;
    private ListView _productSalesList = null!;
    private ListView _monthlySalesList = null!;
    private ListView _supplierPayableList = null!;
    private ListView _supplierPayableDetailList = null!;

    private void CreateBoundLists()
    {
        _auditRowsList = CreateBoundList(nameof(AuditRows));
        _cashierAnalyticsList = CreateBoundList(nameof(CashierAnalyticsRows));
        _specialOperationList = CreateBoundList(nameof(SpecialOperationRows));
        _activeCashierList = CreateBoundList(nameof(ActiveCashierRows));
        _analyticsCardsList = CreateBoundList(nameof(AnalyticsCards));
        _compareMetricList = CreateBoundList(nameof(CompareMetricRows));
        // Binds to the same SpecialOperationRows property as _specialOperationList, so both lists
        // show the same items.
        _analyticsSpecialOperationList = CreateBoundList(nameof(SpecialOperationRows));
        _expiryRiskList = CreateBoundList(nameof(ExpiryRiskRows));
        _supplierSalesList = CreateBoundList(nameof(SupplierSalesRows));
        _productSalesList = CreateBoundList(nameof(ProductSalesRows));
        _monthlySalesList = CreateBoundList(nameof(MonthlySalesRows));
        _supplierPayableList = CreateBoundList(nameof(SupplierPayableRows));
        // Uses the same SupplierPayableRows source as _supplierPayableList.
        _supplierPayableDetailList = CreateBoundList(nameof(SupplierPayableRows));
    }

    private ListView CreateBoundList(string path)
    {
        var list = new ListView();
        // The path is resolved against the window itself (Source = this), so the name must match a
        // MainWindow property. OneWay means the list reads from that property and never writes
        // back to it.
        list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding
        {
            Source = this,
            Path = new PropertyPath(path),
            Mode = BindingMode.OneWay
        });
        return list;
    }

    private sealed record RecoResult(
        IReadOnlyList<RecoOrderGroup> Groups,
        RecoSummary Summary,
        IReadOnlyList<InsightRecommendation> Insights,
        RecommendationSummaryResult TopSummary);

    private sealed class CatalogSuggestionRow
    {
        public CatalogSuggestionRow(CatalogSearchItemDto item)
        {
            Item = item;
        }

        public CatalogSearchItemDto Item { get; }
        public string Name => Item.Name;
        public string Display
        {
            get
            {
                // Example: name "Item", price 12.5, pack 10, manufacturer "M" gives "Item · 12.50
                // TJS · №10 · M". A price of zero or less shows only the name, and a pack size of
                // 1 is omitted.
                var text = Item.ReferencePrice > 0
                    ? $"{Item.Name} · {Item.ReferencePrice:0.00} TJS"
                    : Item.Name;
                if (Item.PackSize > 1)
                    text += $" · №{Item.PackSize}";
                if (!string.IsNullOrWhiteSpace(Item.Manufacturer))
                    text += $" · {Item.Manufacturer}";
                return text;
            }
        }

        /// <summary>
        /// Controls that display the object without a template show the formatted Display text.
        /// </summary>
        public override string ToString() => Display;
    }

    private sealed record ImportReviewOutcome(List<ImportReviewRow> Rows, bool MoveToSalesFloor);
    private sealed record BackupChoice(string Path, string Label);
}
