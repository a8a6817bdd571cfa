/*
 * Modal dialogs for the main window. The marketplace flow loads suppliers, lets the user click
 * one, then opens either the order dialog for that supplier or the orders dialog. The other
 * dialogs pick a sale unit, a product for the price list and a quantity. Each dialog variable is
 * declared as null before the handlers that capture it, so an item click or Enter can call Hide on
 * it. Hide makes ShowAsync return None, so captured locals (picked, acceptedFromEnter,
 * acceptedQuantity) carry the user's choice out of the dialog. Cancelled unit and quantity prompts
 * show a message through ShowAction and return null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    private async Task ShowMarketplaceSuppliersDialogAsync()
    {
        IReadOnlyList<LandeVio.Application.Suppliers.MarketplaceSupplierDto> suppliers;
        // A rule error from the API is shown with its own message and any other failure with a
        // prefixed message. Both cases return before any dialog opens.
        try
        {
            suppliers = await syncClient.ListMarketplaceSuppliersAsync();
        }
        catch (LandeVio.Application.ApiRuleException ex)
        {
            ShowAction(ex.Message);
            return;
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось загрузить поставщиков LANDEVIO: {ex.Message}");
            return;
        }

        var stack = new StackPanel { Spacing = 10, Width = 480 };
        LandeVio.Application.Suppliers.MarketplaceSupplierDto? picked = null;
        // Declared before the buttons are built so each click handler can close the dialog that is
        // only created below.
        ContentDialog? dialog = null;
        if (suppliers.Count == 0)
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Пока нет активных поставщиков с открытым каталогом. Загляните позже.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = MarketplaceMutedBrush
            });
        }
        else
        {
            stack.Children.Add(new TextBlock
            {
                Text = "Выберите поставщика, чтобы посмотреть каталог и отправить заказ.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = MarketplaceMutedBrush
            });

            foreach (var supplier in suppliers)
            {
                var body = new StackPanel { Spacing = 2 };
                body.Children.Add(new TextBlock { Text = supplier.Name, FontWeight = FontWeights.SemiBold });
                // With Region "Север" and OfferCount 12 this gives "Север · 12 позиций". With a
                // blank region it gives only "12 позиций".
                var meta = string.IsNullOrWhiteSpace(supplier.Region)
                    ? $"{supplier.OfferCount} позиций"
                    : $"{supplier.Region} · {supplier.OfferCount} позиций";
                body.Children.Add(new TextBlock { Text = meta, Foreground = MarketplaceMutedBrush });

                var button = new Button
                {
                    Content = body,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Padding = new Thickness(12, 8, 12, 8)
                };
                var captured = supplier;
                // A click stores the supplier and closes the dialog. ShowAsync then returns None,
                // so picked is the only sign that a supplier was chosen.
                button.Click += (_, _) =>
                {
                    picked = captured;
                    dialog?.Hide();
                };
                stack.Children.Add(button);
            }
        }

        dialog = new ContentDialog
        {
            Title = "Поставщики LANDEVIO",
            Content = new ScrollViewer { Content = stack, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            SecondaryButtonText = "Мои заказы",
            CloseButtonText = "Закрыть",
            XamlRoot = Content.XamlRoot
        };
        var result = await dialog.ShowAsync();
        // The Secondary button opens the orders dialog and never the order dialog. The order
        // dialog opens only when a supplier button closed this one.
        if (result == ContentDialogResult.Secondary)
        {
            await ShowMarketplaceOrdersDialogAsync();
            return;
        }

        if (picked is not null)
            await ShowMarketplaceOrderDialogAsync(picked);
    }

    /// <summary>
    /// Returns the unit the user confirmed, or null after telling the user the addition was
    /// cancelled.
    /// </summary>
    private async Task<LandeVio.Domain.UnitKind?> PromptUnitChoiceAsync(
        IReadOnlyList<UnitChoice> unitChoices,
        LandeVio.Domain.Inventory.Product product,
        LandeVio.Domain.SaleLineKind kind)
    {
        var list = new ListView
        {
            ItemsSource = unitChoices,
            DisplayMemberPath = "DisplayName",
            SelectionMode = ListViewSelectionMode.Single,
            SelectedIndex = Math.Max(0, unitChoices.ToList().FindIndex(choice => choice.Unit == product.BaseUnit)),
            Height = Math.Min(280, 52 * unitChoices.Count + 20)
        };

        var stack = new StackPanel { Spacing = 10, Width = 420 };
        stack.Children.Add(new TextBlock { Text = product.NameRu, FontSize = 18, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = "Выберите единицу стрелками и нажмите Enter." });
        stack.Children.Add(new TextBlock
        {
            Text = StockBreakdownText(product),
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 75, 85, 99)),
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(list);

        ContentDialog? dialog = null;
        var acceptedFromEnter = false;

        // The Next button is enabled only while a UnitChoice is selected. The null check covers
        // calls made before the dialog exists.
        void SyncPrimaryButton()
        {
            if (dialog is not null)
                dialog.IsPrimaryButtonEnabled = list.SelectedItem is UnitChoice;
        }

        void AcceptFromEnter()
        {
            // Enter with no selection does nothing and leaves the dialog open.
            if (list.SelectedItem is not UnitChoice)
                return;
            acceptedFromEnter = true;
            dialog?.Hide();
        }

        list.SelectionChanged += (_, _) => SyncPrimaryButton();
        // Enter is caught both by the list's KeyDown and by a keyboard accelerator. Each marks the
        // event handled and goes through the same accept path.
        list.KeyDown += (_, args) =>
        {
            if (args.Key != Windows.System.VirtualKey.Enter)
                return;
            args.Handled = true;
            AcceptFromEnter();
        };
        var enterAccelerator = new KeyboardAccelerator { Key = Windows.System.VirtualKey.Enter };
        enterAccelerator.Invoked += (_, args) =>
        {
            args.Handled = true;
            AcceptFromEnter();
        };
        list.KeyboardAccelerators.Add(enterAccelerator);

        dialog = new ContentDialog
        {
            Title = kind == LandeVio.Domain.SaleLineKind.WriteOff ? "Единица списания" : "Единица продажи",
            Content = stack,
            PrimaryButtonText = "Далее",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        // Cancelling the click keeps the dialog open when nothing is selected.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (list.SelectedItem is not UnitChoice)
                args.Cancel = true;
        };
        list.Loaded += (_, _) => list.Focus(FocusState.Programmatic);
        // Runs once the dialog exists, so the button state matches the initial selection before
        // the dialog is shown.
        SyncPrimaryButton();

        var result = await dialog.ShowAsync();
        // acceptedFromEnter is needed because closing through Hide yields None rather than
        // Primary.
        if (result == ContentDialogResult.Primary || acceptedFromEnter)
        {
            if (list.SelectedItem is UnitChoice choice)
                return choice.Unit;
        }

        ShowAction("Добавление отменено.");
        return null;
    }

    /// <summary>
    /// Lists product names only. The selected index maps back to the products list, because Select
    /// and ToList keep its order.
    /// </summary>
    private async void ShowAddPriceLineDialog(IReadOnlyList<(Guid ProductId, string Name)> products)
    {
        var list = new ListView
        {
            ItemsSource = products.Select(p => p.Name).ToList(),
            SelectionMode = ListViewSelectionMode.Single,
            Height = 260
        };
        var dialog = new ContentDialog
        {
            Title = "Добавить товар в цены",
            Content = list,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };

        var result = await dialog.ShowAsync();
        // SelectedIndex is -1 when no row was chosen, so pressing Add without a selection adds
        // nothing.
        if (result == ContentDialogResult.Primary && list.SelectedIndex >= 0)
        {
            var picked = products[list.SelectedIndex];
            AddPriceLine(picked.ProductId, picked.Name);
        }
    }

    /// <summary>
    /// Returns a positive quantity in the given unit, or null after showing the cancellation
    /// message.
    /// </summary>
    private async Task<decimal?> PromptQuantityAsync(
        LandeVio.Domain.Inventory.Product product,
        LandeVio.Domain.UnitKind unit)
    {
        var unitName = UnitDisplayName(product, unit);
        var quantityBox = new TextBox { Header = "Количество в " + unitName, Text = "1" };

        var stack = new StackPanel { Spacing = 10, Width = 420 };
        stack.Children.Add(new TextBlock { Text = product.NameRu, FontSize = 18, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = "Единица: " + unitName });
        stack.Children.Add(quantityBox);
        stack.Children.Add(new TextBlock
        {
            Text = "Введите число и нажмите Enter.",
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.DimGray)
        });

        ContentDialog? dialog = null;
        var acceptedFromEnter = false;
        var acceptedQuantity = default(decimal);

        bool TryReadQuantity(out decimal quantity)
        {
            // A comma is treated as the decimal point, so "1,5" parses as 1.5. "0", "-2" and "abc"
            // are rejected. "1,000" becomes "1.000" and reads as 1.
            var text = (quantityBox.Text ?? string.Empty).Trim().Replace(',', '.');
            return decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out quantity)
                   && quantity > 0;
        }

        quantityBox.KeyDown += (_, args) =>
        {
            if (args.Key != Windows.System.VirtualKey.Enter)
                return;
            args.Handled = true;
            // An unreadable or non-positive value on Enter keeps the dialog open without a
            // message.
            if (!TryReadQuantity(out var quantity))
                return;
            acceptedQuantity = quantity;
            acceptedFromEnter = true;
            dialog?.Hide();
        };

        dialog = new ContentDialog
        {
            Title = "Количество",
            Content = stack,
            PrimaryButtonText = "Добавить",
            CloseButtonText = "Отмена",
            XamlRoot = Content.XamlRoot
        };
        // The Add button re-reads the box, because the text may have changed since Enter was last
        // pressed.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            if (TryReadQuantity(out var quantity))
                acceptedQuantity = quantity;
            else
                args.Cancel = true;
        };
        // Focusing the box and selecting its text lets the user type straight over the default
        // "1".
        quantityBox.Loaded += (_, _) =>
        {
            quantityBox.Focus(FocusState.Programmatic);
            quantityBox.SelectAll();
        };

        var result = await dialog.ShowAsync();
        // acceptedQuantity was set either by the Add handler or by the Enter handler before Hide.
        if (result == ContentDialogResult.Primary || acceptedFromEnter)
            return acceptedQuantity;

        ShowAction("Добавление отменено.");
        return null;
    }
}
