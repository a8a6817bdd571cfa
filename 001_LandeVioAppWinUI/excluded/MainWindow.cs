/*
 * Builds and runs a modal checkout dialog for ordering a supplier's catalog offers, and draws
 * cards for existing marketplace orders with a cancel action. ConfirmMarketplaceOrderAsync wraps
 * each offer in a MarketplaceOfferEntry and builds one row per entry with
 * CreateMarketplaceOfferRow. Each row keeps its quantity box, amount text and minimum-quantity
 * hint on that entry, so the dialog's submit handler can validate entries and build the request
 * from them. Submission checks run in a fixed order: at least one line, then per-line minimum
 * quantities, then the minimum order total, and only then the server call.
 * CreateMarketplaceOrderCard re-renders its host list after any cancel attempt.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application;
using LandeVio.Application.Suppliers;

namespace LandeVio.App.WinUI;

/// <summary>Marketplace order checkout and staff order cards.</summary>
public partial class MainWindow
{
    private async Task ConfirmMarketplaceOrderAsync(
        MarketplaceSupplierDto supplier,
        IReadOnlyList<SupplierCatalogOfferDto> offers)
    {
        // Preselects quantity 1 only when the supplier has exactly one offer; with several offers
        // every line starts at 0, so the user must choose what to order.
        List<MarketplaceOfferEntry> entries = offers
            .Select(offer => new MarketplaceOfferEntry(offer, offers.Count == 1 ? 1m : 0m))
            .ToList();

        StackPanel list = new() { Spacing = 0, Width = 560 };
        list.Children.Add(SectionTitle("Товары поставщика"));
        foreach (MarketplaceOfferEntry entry in entries)
        {
            // Each row is built from its entry and stores its controls back on that entry, which
            // is why rows are created from the same entries list the submit handler reads.
            list.Children.Add(CreateMarketplaceOfferRow(entry));
        }

        TextBox noteBox = new()
        {
            PlaceholderText = "Комментарий к заказу (необязательно)",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 80,
            Width = 540,
            MaxLength = MarketplaceOrderRules.MaxNoteLength,
            Padding = RowPadding
        };

        // Starts collapsed with empty text; each failed check fills it and makes it visible, and
        // each new submit attempt hides it again.
        TextBlock errorText = EditorHint(string.Empty);
        errorText.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 185, 28, 28));
        errorText.Visibility = Visibility.Collapsed;

        TextBlock minTotalHint = EditorHint("Некоторые позиции ниже минимального заказа.");
        minTotalHint.Visibility = Visibility.Collapsed;
        // The minimum order total is read from the first offer only; when MinOrderTotalHint
        // returns null, a fixed "not set" message is shown instead.
        TextBlock minOrderInfo = EditorHint(MarketplaceOrderPresentation.MinOrderTotalHint(offers[0].MinOrderTotal) ??
                                            "Минимальная сумма заказа не задана.");

        ContentDialog dialog = new()
        {
            Title = "Заказать у поставщика",
            PrimaryButtonText = "Отправить заказ",
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot,
            Content = new StackPanel
            {
                Spacing = 12,
                Width = 580,
                Children =
                {
                    new TextBlock
                    {
                        Text = $"Поставщик: {supplier.Name}",
                        Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["BodyTextBlockStyle"]
                    },
                    minOrderInfo,
                    minTotalHint,
                    new ScrollViewer { Height = 220, Content = list },
                    noteBox,
                    errorText
                }
            }
        };

        // Setting args.Cancel keeps the dialog open so the user can correct input; every early
        // return below sets it, so only a fully valid, successfully sent order closes the dialog.
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            errorText.Visibility = Visibility.Collapsed;
            // Lines left at quantity 0 are treated as not ordered and are excluded from every
            // later check and from the request.
            List<MarketplaceOfferEntry> orderedEntries = entries.Where(entry => entry.Quantity > 0m).ToList();
            if (orderedEntries.Count == 0)
            {
                errorText.Text = "Укажите количество хотя бы по одной позиции.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            bool moqError = false;
            foreach (MarketplaceOfferEntry entry in orderedEntries)
            {
                // Only lines with a positive Moq are checked, and hints set here are not cleared
                // in this loop; the quantity box handler hides them once the quantity is fixed.
                if (entry.Offer.Moq is { } moq && moq > 0m && entry.Quantity < moq)
                {
                    entry.MoqHint.Text = $"Минимальный заказ — {moq:0.###}. Увеличьте количество.";
                    entry.MoqHint.Visibility = Visibility.Visible;
                    moqError = true;
                }
            }

            if (moqError)
            {
                errorText.Text = "По отмеченным позициям количество ниже минимального заказа.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // Example: with a minimum of 500 and ordered line amounts of 300 and 120, the sum is
            // 420, so the order is blocked. It needs 80 more.
            if (offers[0].MinOrderTotal is { } minTotal && orderedEntries.Sum(entry => entry.LineAmount) < minTotal)
            {
                minTotalHint.Text = $"Минимальная сумма заказа у этого поставщика — {minTotal:0.##} TJS. Добавьте позиции.";
                minTotalHint.Visibility = Visibility.Visible;
                errorText.Text = $"Сумма заказа ниже минимальной ({minTotal:0.##} TJS).";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // Each request line carries the offer id and the chosen quantity.
            List<MarketplaceOrderLineRequest> lines = orderedEntries
                .Select(entry => new MarketplaceOrderLineRequest(entry.Offer.Id, entry.Quantity))
                .ToList();
            var request = new CreateMarketplaceOrderRequest(
                supplier.Id,
                storeId,
                MarketplaceOrderRules.NormalizeNote(noteBox.Text),
                lines);

            // The deferral makes the dialog wait for the awaited call; without it the dialog would
            // close before the request finished and the later args.Cancel assignments would have
            // no effect.
            Microsoft.UI.Xaml.Controls.ContentDialogButtonClickDeferral deferral = args.GetDeferral();
            try
            {
                // The request uses CancellationToken.None, so the dialog cannot interrupt it once
                // sent.
                await syncClient.CreateMarketplaceOrderAsync(request, CancellationToken.None);
                ShowAction("Заказ отправлен поставщику");
            }
            catch (ApiRuleException exception)
            {
                // Rule failures from the API are shown as their own message, while any other
                // exception gets a generic prefix. In both cases the dialog stays open.
                errorText.Text = exception.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            catch (Exception exception)
            {
                errorText.Text = "Не удалось отправить заказ: " + exception.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                // Completed in finally so the dialog is released on success and on every caught
                // failure.
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();
    }

    private Grid CreateMarketplaceOfferRow(MarketplaceOfferEntry entry)
    {
        // Shows the minimum order and stock when the offer has a Moq, otherwise stock alone with
        // the unit code.
        TextBlock moq = EditorHint(
            entry.Offer.Moq is { } value
                ? $"Заказ от {value:0.###} {entry.Offer.UnitCode}. Запас: {entry.Offer.StockQuantity:0.###}"
                : $"Запас: {entry.Offer.StockQuantity:0.###} {entry.Offer.UnitCode}");
        TextBlock moqHint = EditorHint(string.Empty);
        moqHint.Foreground = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 185, 28, 28));
        moqHint.Visibility = Visibility.Collapsed;

        // Limited to the range 0 to 100000. Invalid typed input is overwritten with the previous
        // value, and the initial text is formatted with the invariant culture so the format does
        // not depend on the machine's locale.
        var quantity = new NumberBox
        {
            Width = 120,
            Minimum = 0,
            Maximum = 100000,
            SmallChange = 1,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SimpleNumberFormat = "0.###",
            ValidationMode = NumberBoxValidationMode.InvalidInputOverwritten,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 18,
            Text = entry.Quantity.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
        };
        // Stored on the entry so code outside this method can reach the row's quantity control.
        entry.QuantityBox = quantity;
        quantity.ValueChanged += (_, _) =>
        {
            // The hint appears only for a positive quantity below the Moq. For example, with Moq
            // 10, a quantity of 4 shows it, while 0 or 12 hides it, because unordered lines are
            // not validated.
            if (entry.Offer.Moq is { } rowMoq && rowMoq > 0m && entry.Quantity > 0m && entry.Quantity < rowMoq)
            {
                moqHint.Text = $"Минимальный заказ — {rowMoq:0.###}. Увеличьте количество.";
                moqHint.Visibility = Visibility.Visible;
            }
            else
            {
                moqHint.Visibility = Visibility.Collapsed;
            }

            // Recomputes the dialog's totals after each quantity change.
            SyncMarketplaceOrderTotals();
        };

        var grid = new Grid
        {
            Padding = RowPadding,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(1.1, GridUnitType.Star) }
            }
        };
        // Without an explicit column, this product info panel lands in column 0, the widest
        // column.
        var info = new StackPanel { Spacing = 2 };
        info.Children.Add(CellText(entry.Offer.ProductName));
        info.Children.Add(EditorHint(entry.Offer.ProductBarcode ?? string.Empty));
        info.Children.Add(moq);
        info.Children.Add(moqHint);
        grid.Children.Add(info);
        AddColumn(grid, quantity,
            Microsoft.UI.Xaml.Automation.AutomationProperties.GetName(quantity), 1);
        AddColumn(grid, CellText(RetailMoney.Format(entry.Offer.UnitPrice)), "Цена", 2);
        AddColumn(grid, CellText(entry.Offer.UnitCode), "Ед.", 3);
        // Starts from the entry's current line amount and is stored on the entry so it can be
        // updated later.
        TextBlock amount = CellText(RetailMoney.Format(entry.LineAmount));
        entry.AmountText = amount;
        AddColumn(grid, amount, "Сумма", 4);
        return grid;
    }

    /// <summary>
    /// Draws one order as a card with a header line, one line per product, the total with the raw
    /// status, and a cancel button. Host is the list the card lives in and is re-rendered after a
    /// cancel attempt.
    /// </summary>
    private Border CreateMarketplaceOrderCard(
        MarketplaceOrderDto dto,
        bool supplierView,
        StackPanel host)
    {
        var card = new StackPanel { Spacing = 10 };
        card.Children.Add(new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            Children =
            {
                new TextBlock { Text = $"{dto.OrderNumber} · {dto.StoreName}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                InGridColumn(StatusBadge(StatusToken(dto.Status)), 1)
            }
        });

        foreach (MarketplaceOrderLineDto line in dto.Lines)
        {
            card.Children.Add(new TextBlock
            {
                Text = $"{line.ProductName}: {line.Quantity:0.###} {line.UnitCode}",
                Opacity = 0.9
            });
        }

        card.Children.Add(new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            Children =
            {
                new TextBlock
                {
                    // supplierView changes only the label wording; the amount shown is the same.
                    Text = supplierView
                        ? $"Сумма заказа: {RetailMoney.Format(dto.TotalAmount)}"
                        : $"Сумма: {RetailMoney.Format(dto.TotalAmount)}",
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
                },
                InGridColumn(new TextBlock { Text = dto.Status.ToString(), Opacity = 0.75, VerticalAlignment = VerticalAlignment.Center }, 1)
            }
        });

        // The cancel button is added to every card, whatever the order's status or which view is
        // shown.
        var cancelButton = new Button { Content = "Отменить заказ" };
        cancelButton.Click += async (_, _) =>
        {
            // Disabled right away so a second click cannot send another cancel while the first is
            // pending.
            cancelButton.IsEnabled = false;
            try
            {
                await syncClient.CancelMarketplaceOrderAsync(dto.Id, CancellationToken.None);
                ShowAction("Заказ отменён");
            }
            catch (ApiRuleException exception)
            {
                ShowAction(exception.Message);
            }
            catch (Exception exception)
            {
                ShowAction("Не удалось отменить заказ: " + exception.Message);
            }

            // Runs after success and after failure alike, so the list always reflects the server's
            // current state.
            await RenderMarketplaceOrdersAsync(host);
        };
        card.Children.Add(cancelButton);

        return new Border
        {
            Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CardBorderStyle"],
            Child = card
        };
    }

    /// <summary>Places an element in the given grid column and returns it.</summary>
    private static T InGridColumn<T>(T element, int column) where T : UIElement
    {
        // Returning the same element lets callers set its column inline inside a Children
        // collection initializer.
        element.SetValue(Grid.ColumnProperty, column);
        return element;
    }
}
