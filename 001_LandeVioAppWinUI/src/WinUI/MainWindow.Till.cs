using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Domain;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Network;
using LandeVio.Domain.Sales;

namespace LandeVio.App.WinUI;

/// <summary>
/// The till's handlers that the layout and the F-keys wire, joined to the variants that work with
/// this window's sales, debts and reports, and the helpers they reach.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>The till sells from the sales floor.</summary>
    private readonly StockLocation saleLocation = StockLocation.Floor;

    /// <summary>The completed sales under the name the analytics read them by.</summary>
    private List<SaleTransaction> saleTransactions => completedSales;

    private void Checkout_Click(object sender, RoutedEventArgs e) => HandleCheckout(sender, e);

    private void ApplyDiscount_Click(object sender, RoutedEventArgs e) => DiscountButton_Click(sender, e);

    private void EditQuantity_Click(object sender, RoutedEventArgs e) => EditScanQuantity_Click(sender, e);

    private void TransactionSummary_Click(object sender, RoutedEventArgs e) => ShowSaleTotal_Click(sender, e);

    private void ExportPdfReport_Click(object sender, RoutedEventArgs e) => ExportAsPdf(sender, e);

    private void AddFinanceEntry_Click(object sender, RoutedEventArgs e) => AddFinanceEntryAsync();

    private void AddCustomer_Click(object sender, RoutedEventArgs e) => AddCustomerAsync();

    private static bool TryCreateSalePaymentPlan(decimal totalDue, int mode, string paidText, CustomerPaymentChoice? customer, string debtorName, string debtorPhone, out SalePaymentPlan? plan, out string? error)
        => SalePaymentPlan.TryCreate(totalDue, mode, paidText, customer?.CustomerId, debtorName, debtorPhone, out plan, out error);

    /// <summary>The key of the dialog on screen; WinUI shows one ContentDialog at a time.</summary>
    private string? openDialogKey;

    /// <summary>
    /// Shows a till dialog unless another one is open; then nothing is shown and the result is
    /// None, as if it had been closed.
    /// </summary>
    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog, string key)
    {
        if (openDialogKey is not null)
        {
            ShowAction("Сначала закройте открытое окно.");
            return ContentDialogResult.None;
        }

        openDialogKey = key;
        try
        {
            return await dialog.ShowAsync();
        }
        finally
        {
            openDialogKey = null;
        }
    }

    /// <summary>A scanner types into whatever has focus: the search suggestions close while a dialog is open.</summary>
    private void PreparePopupForScanner(ContentDialog dialog) => ScanBox.IsSuggestionListOpen = false;

    private static SolidColorBrush PaletteBrush(byte red, byte green, byte blue) => new(ColorHelper.FromArgb(255, red, green, blue));

    private static string LineKindTitle(SaleLineKind kind) => kind switch
    {
        SaleLineKind.OwnerWithdrawal => "Взятие владельцем",
        SaleLineKind.Return => "Возврат",
        _ => "Продажа"
    };

    /// <summary>Stock counted in the given unit of the product: 30 pieces are 2.5 boxes of 12.</summary>
    private decimal TotalStock(Guid productId, UnitKind unit)
    {
        var product = products.FirstOrDefault(x => x.Id == productId);
        return product is null ? 0m : TotalStock(productId) / UnitFactorToBase(product, unit);
    }

    private bool CanSellUnit(Guid productId, UnitKind unit) => TotalStock(productId, unit) > 0m;

    /// <summary>A one-line text prompt; null when it is cancelled.</summary>
    private async Task<string?> PromptTextAsync(string title, string label, string initialText)
    {
        var box = new TextBox { Header = label, Text = initialText, Width = 360, AcceptsReturn = false };
        box.Loaded += (_, _) => FocusAndSelectAll(box);
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = title,
            Content = box,
            PrimaryButtonText = "OK",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary
        };
        return await ShowDialogAsync(dialog, "prompt") == ContentDialogResult.Primary ? box.Text : null;
    }

    private async Task<bool> ConfirmAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = title,
            Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = "Да",
            CloseButtonText = "Нет",
            DefaultButton = ContentDialogButton.Close
        };
        return await ShowDialogAsync(dialog, "confirm") == ContentDialogResult.Primary;
    }

    /// <summary>Phones match by their digits, so "+992 90 123-45-67" and "992901234567" are one phone.</summary>
    private static bool CustomerHasPhone(Customer customer, string? phone)
    {
        static string Digits(string? value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());
        var wanted = Digits(phone);
        return wanted.Length > 0 && Digits(customer.Phone) == wanted;
    }

    /// <summary>A receipt's basket is what the customer owed for it, after the discount.</summary>
    private static decimal SaleBasketTotal(SaleTransaction sale) => sale.Total.Amount;
}
