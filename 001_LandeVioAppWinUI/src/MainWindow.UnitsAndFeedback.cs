/*
 * Holds the parts of the main window that build supplier and expiry analytics rows, report actions
 * to the user, play a success overlay, keep optional till features on or off, and add items to the
 * current cart. Feature flags are read from and written to a JSON file beside the local database,
 * and the checkboxes and buttons are kept in step with those flags. Adding an item runs in order:
 * role check, unit dialog, quantity dialog, then AddSelectedProduct, which reads the
 * selectedProduct, selectedUnit and selectedQuantity fields the dialogs set. AddSelectedProduct
 * then changes lots, records inventory movements per line and appends hash-linked audit events.
 */
using System.Drawing.Imaging;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Xml.XPath;
using LibVLCSharp.Shared;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using QRCoder;
using LandeVio.Application.Sales;
using LandeVio.Application.Security;
using LandeVio.Domain;
using LandeVio.Domain.Customers;
using LandeVio.Domain.Security;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Infrastructure.Sqlite;
using LandeVio.Infrastructure.Http;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.System;
using Windows.UI.ViewManagement;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.Render;
using Windows.Devices.Enumeration;
using WinRT.Interop;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Markup;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds one row per supplier over all saleTransactions, keeping only Sale-kind lines whose
    /// product is linked to that supplier through an active supplier item. Margin is (UnitPrice
    /// minus ReferencePurchasePrice) times Quantity per line; for example price 120, reference 80
    /// and quantity 3 give 120. Suppliers with zero quantity are dropped, and the rest are ordered
    /// by quantity, highest first. The sales list is copied when the method is called, but the
    /// per-supplier work runs only when the result is enumerated.
    /// </summary>
    private IEnumerable<SupplierSalesMetric> SupplierSalesAnalytics()
    {
        var completedSales = saleTransactions.ToList();
        return suppliers.Select(supplier =>
        {
            // A product linked to several suppliers is counted in each supplier's row.
            var productIds = supplierItems.Where(x => x.SupplierId == supplier.Id && x.IsActive).Select(x => x.ProductId).ToHashSet();
            var lines = completedSales.SelectMany(x => x.Lines).Where(x => x.Kind == SaleLineKind.Sale && productIds.Contains(x.ProductId)).ToList();
            return new SupplierSalesMetric(supplier.Name, lines.Sum(x => x.Quantity), lines.Sum(x => x.LineTotal.Amount), lines.Sum(x => (x.UnitPrice.Amount - ReferencePurchasePrice(x.ProductId)) * x.Quantity));
        }).Where(x => x.Quantity > 0).OrderByDescending(x => x.Quantity);
    }

    /// <summary>
    /// Rates each product by how close its next expiration is and returns the top count rows by
    /// that percentage, ties ordered by label. Quantity is the sum of QuantityBase over all of the
    /// product's lots.
    /// </summary>
    private IEnumerable<MetricBarRow> ExpiryRiskMetrics(int count)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        return products
            .Select(product =>
            {
                var expiration = NextExpiration(product.Id);
                var quantity = lots.Where(x => x.ProductId == product.Id).Sum(x => x.QuantityBase);
                // Past dates clamp to 0 days. A product with no expiration gets 365 here, but that
                // value only affects the label text, because its percent is forced to 0 below.
                var days = expiration is null ? 365 : Math.Max(0, expiration.Value.DayNumber - today.DayNumber);
                // 365d forces floating-point division. For example 73 days left gives 100 - 20 =
                // 80 percent, and a date that has already passed gives 100.
                var percent = expiration is null ? 0 : Math.Clamp(100 - days / 365d * 100, 0, 100);
                return new MetricBarRow(product.NameRu, expiration?.ToString("dd.MM.yyyy") ?? "нет партии", percent, expiration is null ? $"остаток {quantity:0.###}, партии нет" : $"остаток {quantity:0.###}, дней до срока {days}");
            })
            .OrderByDescending(x => x.Percent)
            .ThenBy(x => x.Label)
            .Take(count);
    }

    /// <summary>
    /// Share of max as a percentage, clamped to 0..100. For example 25 of 200 gives 12.5, a value
    /// above max gives 100, and a max of zero or below gives 0 instead of dividing by zero.
    /// </summary>
    private static double Percent(decimal value, decimal max) => max <= 0 ? 0 : Math.Clamp((double)(value / max * 100), 0, 100);

    private void UpdateMeasurementBar()
    {
        StatusText.Text = selectedProduct is null ? "Склад пуст" : $"Готово: {selectedProduct.NameRu}";
    }

    private void ShowAction(string message)
    {
        // Prefixes the local time (HH:mm:ss) and keeps the result in lastActionMessage as well as
        // showing it.
        lastActionMessage = $"{DateTimeOffset.Now:HH:mm:ss} · {message}";
        ActionFeedbackText.Text = lastActionMessage;
    }

    private void PlaySuccessAnimation(string message = "Готово")
    {
        // Fire-and-forget. The caller does not wait for the animation, and the discarded task is
        // not observed.
        _ = ShowSuccessAnimationAsync(message);
    }

    /// <summary>
    /// Each call takes a new version number. A running animation checks the version before every
    /// frame and stops once a newer call has replaced it, so only the latest message drives the
    /// overlay. The phases are a fade-in from scale 0.82 to 1.10 over 11 frames, a settle back to
    /// 1.0 over 7 frames, a 520 ms hold, and an 11-frame fade-out.
    /// </summary>
    private async Task ShowSuccessAnimationAsync(string message)
    {
        var version = ++successAnimationVersion;
        SuccessOverlayText.Text = message;
        SuccessOverlay.Visibility = Visibility.Visible;

        for (var frame = 0; frame <= 10; frame++)
        {
            if (version != successAnimationVersion)
            {
                return;
            }

            var progress = frame / 10d;
            // At progress 1 the scale reaches 1.10, the same value the settle loop starts from, so
            // there is no visible jump between phases.
            var scale = 0.82 + 0.28 * progress;
            SuccessOverlay.Opacity = progress;
            SuccessOverlayScale.ScaleX = scale;
            SuccessOverlayScale.ScaleY = scale;
            await Task.Delay(16);
        }

        for (var frame = 0; frame <= 6; frame++)
        {
            if (version != successAnimationVersion)
            {
                return;
            }

            var progress = frame / 6d;
            var scale = 1.1 - 0.1 * progress;
            SuccessOverlayScale.ScaleX = scale;
            SuccessOverlayScale.ScaleY = scale;
            await Task.Delay(16);
        }

        await Task.Delay(520);

        for (var frame = 0; frame <= 10; frame++)
        {
            if (version != successAnimationVersion)
            {
                return;
            }

            SuccessOverlay.Opacity = 1 - frame / 10d;
            await Task.Delay(18);
        }

        // An animation that was replaced must not collapse the overlay the newer animation is
        // still showing.
        if (version == successAnimationVersion)
        {
            SuccessOverlay.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Does nothing until all eight controls exist. It shows or collapses each optional button from
    /// its flag, then mirrors the flags into the checkboxes.
    /// </summary>
    private void UpdateOptionalPosFeatureVisibility()
    {
        if (DiscountButton is null || OwnerWithdrawalButton is null || ReturnButton is null || PosDebtPaymentButton is null || DiscountFeatureCheckBox is null || OwnerWithdrawalFeatureCheckBox is null || ReturnFeatureCheckBox is null || LoanSalesFeatureCheckBox is null)
        {
            return;
        }

        DiscountButton.Visibility = discountFeatureEnabled ? Visibility.Visible : Visibility.Collapsed;
        OwnerWithdrawalButton.Visibility = ownerWithdrawalFeatureEnabled ? Visibility.Visible : Visibility.Collapsed;
        ReturnButton.Visibility = returnFeatureEnabled ? Visibility.Visible : Visibility.Collapsed;
        PosDebtPaymentButton.Visibility = loanSalesEnabled ? Visibility.Visible : Visibility.Collapsed;
        // While this flag is set, PosFeatureSetting_Changed returns early if these IsChecked
        // assignments raise it, so the sync does not save again or loop.
        updatingFeatureSettings = true;
        DiscountFeatureCheckBox.IsChecked = discountFeatureEnabled;
        OwnerWithdrawalFeatureCheckBox.IsChecked = ownerWithdrawalFeatureEnabled;
        ReturnFeatureCheckBox.IsChecked = returnFeatureEnabled;
        LoanSalesFeatureCheckBox.IsChecked = loanSalesEnabled;
        updatingFeatureSettings = false;
    }

    /// <summary>
    /// Puts the settings file in the folder of the local database. It falls back to
    /// LocalApplicationData\LANDEVIO only when GetDirectoryName returns null.
    /// </summary>
    private string PosSettingsPath => Path.Combine(Path.GetDirectoryName(localDbPath) ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO"), "pos-settings.json");

    private void LoadPosFeatureSettings()
    {
        // Defaults are set before reading, so a missing file, bad JSON or read error leaves
        // returns enabled and the other three features disabled.
        discountFeatureEnabled = false;
        ownerWithdrawalFeatureEnabled = false;
        returnFeatureEnabled = true;
        loanSalesEnabled = false;
        // Any exception is swallowed, and the defaults set above stay in effect.
        try
        {
            if (File.Exists(PosSettingsPath))
            {
                var parsed = JsonSerializer.Deserialize<Dictionary<string, bool>>(File.ReadAllText(PosSettingsPath)) ?? [];
                discountFeatureEnabled = parsed.TryGetValue("discount", out var discount) && discount;
                ownerWithdrawalFeatureEnabled = parsed.TryGetValue("ownerWithdrawal", out var withdrawal) && withdrawal;
                // Unlike the other keys, a missing "return" key counts as enabled; only an
                // explicit false turns it off.
                returnFeatureEnabled = !parsed.TryGetValue("return", out var saleReturn) || saleReturn;
                loanSalesEnabled = parsed.TryGetValue("loanSales", out var loanSales) && loanSales;
            }
        }
        catch
        {
        }
    }

    private void SavePosFeatureSettings()
    {
        try
        {
            var settings = new Dictionary<string, bool>
            {
                ["discount"] = discountFeatureEnabled,
                ["ownerWithdrawal"] = ownerWithdrawalFeatureEnabled,
                ["return"] = returnFeatureEnabled,
                ["loanSales"] = loanSalesEnabled
            };
            // Creates the folder first, because WriteAllText fails if it is missing. If saving
            // fails, the in-memory flags keep their new values even though the file is not
            // updated.
            Directory.CreateDirectory(Path.GetDirectoryName(PosSettingsPath)!);
            File.WriteAllText(PosSettingsPath, JsonSerializer.Serialize(settings));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reads all four checkboxes together, then saves, refreshes button visibility and reports the
    /// change. Events raised during the guarded sync in UpdateOptionalPosFeatureVisibility are
    /// ignored.
    /// </summary>
    private void PosFeatureSetting_Changed(object sender, RoutedEventArgs e)
    {
        if (updatingFeatureSettings || DiscountFeatureCheckBox is null || OwnerWithdrawalFeatureCheckBox is null || ReturnFeatureCheckBox is null || LoanSalesFeatureCheckBox is null)
        {
            return;
        }

        discountFeatureEnabled = DiscountFeatureCheckBox.IsChecked == true;
        ownerWithdrawalFeatureEnabled = OwnerWithdrawalFeatureCheckBox.IsChecked == true;
        returnFeatureEnabled = ReturnFeatureCheckBox.IsChecked == true;
        loanSalesEnabled = LoanSalesFeatureCheckBox.IsChecked == true;
        SavePosFeatureSettings();
        UpdateOptionalPosFeatureVisibility();
        ShowAction("Настройки кассы обновлены.");
    }

    /// <summary>
    /// Replaces the product in products with its normalized copy, so later lookups see the same
    /// unit set the dialogs use.
    /// </summary>
    private async Task ShowAddItemDialogAsync(Product product, SaleLineKind kind)
    {
        if (!RoleAccess.CanChangeInventoryThroughTransaction(currentUser.Role))
        {
            ShowAction("Действие не выполнено: у этой роли нет права проводить продажи или списания.");
            return;
        }

        product = NormalizeProductMeasurementSlots(product);
        products = products.Select(x => x.Id == product.Id ? product : x).ToList();
        // Offers sellable units only, ordered from the largest factor to the smallest and then by
        // display name.
        var unitChoices = product.Units
            .Where(x => x.IsSellable)
            .OrderByDescending(x => x.FactorToBase)
            .ThenBy(x => x.DisplayNameRu)
            .Select(x => new UnitChoice(product, x.Unit))
            .ToList();
        if (unitChoices.Count == 0)
        {
            ShowAction($"У товара {product.NameRu} нет продаваемых единиц.");
            return;
        }

        // Cancelling either dialog adds nothing and returns focus to the scan box.
        var measurement = await ShowMeasurementDialogAsync(product, unitChoices, kind);
        if (measurement is null)
        {
            _ = ScanBox.Focus(FocusState.Programmatic);
            return;
        }

        // The selection changes and the view refreshes before the quantity is asked for.
        // Cancelling the quantity dialog therefore still leaves this product and unit selected.
        selectedProduct = product;
        selectedUnit = measurement.Value;
        RefreshAll(ScanBox.Text);
        var quantity = await ShowQuantityDialogAsync(product, selectedUnit);
        if (quantity is null)
        {
            _ = ScanBox.Focus(FocusState.Programmatic);
            return;
        }

        selectedQuantity = quantity.Value;
        AddSelectedProduct(kind);
    }

    /// <summary>
    /// Returns the unit whose button was clicked, or null if the dialog was closed with "Назад".
    /// Each button shows the stock in its own unit and is disabled when CanSellUnit is false. Focus
    /// starts on the button for the currently selected unit, if one is shown.
    /// </summary>
    private async Task<UnitKind?> ShowMeasurementDialogAsync(Product product, IReadOnlyList<UnitChoice> unitChoices, SaleLineKind kind)
    {
        UnitKind? chosenUnit = null;
        var dialog = new ContentDialog { XamlRoot = Content.XamlRoot, Title = "Выберите единицу", CloseButtonText = "Назад" };
        var root = new StackPanel { Spacing = 10 };
        root.Children.Add(new TextBlock { Text = $"{LineKindTitle(kind)}: {product.NameRu}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock
        {
            Text = "Сначала выберите единицу на плашке. После этого откроется окно количества.",
            Foreground = PaletteBrush(75, 96, 85),
            TextWrapping = TextWrapping.Wrap
        });

        var grid = new Grid { ColumnSpacing = 10, RowSpacing = 10, Width = 224 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Integer ceiling of count/2 for a two-column grid. For example 3 choices give 2 rows, and
        // the third button sits at row 1, column 0.
        for (var row = 0; row < (unitChoices.Count + 1) / 2; row++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        Button? selectedButton = null;
        for (var index = 0; index < unitChoices.Count; index++)
        {
            var unitChoice = unitChoices[index];
            var stock = TotalStock(product.Id, unitChoice.Unit);
            var button = new Button
            {
                Content = $"{unitChoice.DisplayName}\n{(stock > 0 ? $"{stock:0.###}" : "0")}",
                Tag = unitChoice.Unit,
                Width = 106,
                Height = 72,
                Margin = new Thickness(0),
                IsEnabled = CanSellUnit(product.Id, unitChoice.Unit),
                Background = PaletteBrush(238, 250, 241),
                Foreground = PaletteBrush(18, 64, 40),
                CornerRadius = new CornerRadius(12),
                BorderBrush = PaletteBrush(172, 226, 195),
                BorderThickness = new Thickness(1),
                Resources =
                {
                    ["ButtonBackgroundPointerOver"] = PaletteBrush(226, 245, 232),
                    ["ButtonForegroundPointerOver"] = PaletteBrush(18, 64, 40),
                    ["ButtonBorderBrushPointerOver"] = PaletteBrush(146, 214, 174),
                    ["ButtonBackgroundPressed"] = PaletteBrush(205, 238, 216),
                    ["ButtonForegroundPressed"] = PaletteBrush(18, 64, 40)
                }
            };
            // unitChoice is declared inside the loop, so each handler captures its own unit and
            // not the last one.
            button.Click += delegate
            {
                chosenUnit = unitChoice.Unit;
                dialog.Hide();
            };
            if (unitChoice.Unit == selectedUnit)
            {
                selectedButton = button;
            }
            Grid.SetRow(button, index / 2);
            Grid.SetColumn(button, index % 2);
            grid.Children.Add(button);
        }
        root.Children.Add(grid);

        dialog.Content = new ScrollViewer { Width = 340, Height = 430, Content = root };
        // PreparePopupForScanner runs on both Opened and Loaded.
        dialog.Opened += (_, _) => PreparePopupForScanner(dialog);
        dialog.Loaded += delegate
        {
            PreparePopupForScanner(dialog);
            _ = selectedButton?.Focus(FocusState.Keyboard);
        };
        await ShowDialogAsync(dialog, "choose-unit");
        return chosenUnit;
    }

    /// <summary>
    /// Returns a positive decimal, or null if the dialog is dismissed with "Назад". The box starts
    /// at "1".
    /// </summary>
    private async Task<decimal?> ShowQuantityDialogAsync(Product product, UnitKind unit)
    {
        decimal? quantity = null;
        var quantityBox = new TextBox
        {
            Width = 340,
            Text = "1",
            InputScope = new InputScope { Names = { new InputScopeName { NameValue = InputScopeNameValue.Number } } }
        };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = "Количество",
            PrimaryButtonText = "Добавить",
            SecondaryButtonText = "Назад",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = $"Товар: {product.NameRu}", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap },
                    new TextBlock { Text = $"Единица: {UnitDisplayName(product, unit)}", Foreground = PaletteBrush(75, 96, 85) },
                    quantityBox
                }
            }
        };
        dialog.Opened += (_, _) => PreparePopupForScanner(dialog);
        dialog.PrimaryButtonClick += (_, args) =>
        {
            // Invalid or non-positive input cancels the close, so the dialog stays open for a
            // correction.
            if (!TryParseDecimalInput(quantityBox.Text, out var parsedQuantity) || parsedQuantity <= 0)
            {
                ShowAction("Количество должно быть положительным числом.");
                args.Cancel = true;
                return;
            }

            quantity = parsedQuantity;
        };
        quantityBox.KeyDown += (_, args) =>
        {
            // Enter or the numpad plus key confirms without the button. On invalid input it only
            // shows the message and leaves the dialog open.
            if (args.Key == VirtualKey.Enter || args.Key == VirtualKey.Add)
            {
                args.Handled = true;
                if (!TryParseDecimalInput(quantityBox.Text, out var parsedQuantity) || parsedQuantity <= 0)
                {
                    ShowAction("Количество должно быть положительным числом.");
                    return;
                }

                quantity = parsedQuantity;
                dialog.Hide();
            }
        };
        dialog.Loaded += delegate
        {
            PreparePopupForScanner(dialog);
            _ = quantityBox.Focus(FocusState.Programmatic);
        };
        await ShowDialogAsync(dialog, "quantity");
        return quantity;
    }

    /// <summary>
    /// Uses the product's own name for the unit if it has one, otherwise the generic label.
    /// </summary>
    internal static string UnitDisplayName(Product product, UnitKind unit)
        => product.Units.FirstOrDefault(x => x.Unit == unit)?.DisplayNameRu ?? UnitLabel(unit);

    /// <summary>
    /// A unit the product does not define is treated as factor 1.
    /// </summary>
    private static decimal UnitFactorToBase(Product product, UnitKind unit)
        => product.Units.FirstOrDefault(x => x.Unit == unit)?.FactorToBase ?? 1m;

    /// <summary>
    /// Falls back to the generic unit label when no loaded product matches the line.
    /// </summary>
    private string SaleLineUnitDisplay(SaleLine line)
    {
        var product = products.FirstOrDefault(x => x.Id == line.ProductId);
        return product is null ? UnitLabel(line.Unit) : UnitDisplayName(product, line.Unit);
    }

    private string StockBreakdownText(Product product)
    {
        var totalBase = TotalStock(product.Id);
        return $"Остаток: {FormatStockBreakdown(product, totalBase)}.";
    }

    /// <summary>
    /// Splits a base quantity using the sellable unit with the largest factor above 1. For example
    /// factor 12 and 30 pieces give "2 полн. … + 1 открытая (6 шт.) (30 шт.)". The remainder is
    /// always below the factor, so at most one open container appears.
    /// </summary>
    internal static string FormatStockBreakdown(Product product, decimal baseQuantity)
    {
        var container = product.Units
            .Where(unit => unit.IsSellable && unit.FactorToBase > 1)
            .OrderByDescending(unit => unit.FactorToBase)
            .FirstOrDefault();
        if (container is null)
        {
            return $"{baseQuantity:0.###} {UnitDisplayName(product, product.BaseUnit)}";
        }

        var fullContainers = decimal.Floor(baseQuantity / container.FactorToBase);
        var openQuantity = baseQuantity - fullContainers * container.FactorToBase;
        var details = openQuantity > 0 ? $" + 1 открытая ({openQuantity:0.###} шт.)" : string.Empty;
        return $"{fullContainers:0.###} полн. {container.DisplayNameRu}{details} ({baseQuantity:0.###} шт.)";
    }

    /// <summary>
    /// Commas become dots before parsing with the invariant culture, so "1,5" and "1.5" both give
    /// 1.5.
    /// </summary>
    private static bool TryParseDecimalInput(string value, out decimal result)
        => decimal.TryParse(value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out result);

    /// <summary>
    /// Enum values not listed fall back to their enum name.
    /// </summary>
    internal static string UnitLabel(UnitKind unit) => unit switch
    {
        UnitKind.Piece => "Штука",
        UnitKind.Package => "Упаковка",
        UnitKind.Box => "Коробка",
        UnitKind.Kilogram => "Килограмм",
        UnitKind.Gram => "Грамм",
        UnitKind.Liter => "Литр",
        UnitKind.Milliliter => "Миллилитр",
        UnitKind.Meter => "Метр",
        UnitKind.Pair => "Пара",
        UnitKind.Set => "Набор",
        _ => unit.ToString()
    };

    private static string PackageMeasurementName(int packageCount) => $"Упаковка №{packageCount}";

    /// <summary>
    /// Every kind other than OwnerWithdrawal and Return, including Sale, gets the sale wording.
    /// </summary>
    private static string LineKindAction(SaleLineKind kind) => kind switch
    {
        SaleLineKind.OwnerWithdrawal => "Взятие владельцем добавлено",
        SaleLineKind.Return => "Возврат добавлен",
        _ => "Продажа добавлена"
    };

    /// <summary>
    /// Adds one line using the selection fields and returns whether it was added. With no selected
    /// product it uses the first product in the list. Any exception from creating the line or
    /// moving stock is shown to the user and returns false, leaving the cart unchanged.
    /// </summary>
    private bool AddSelectedProduct(SaleLineKind kind)
    {
        if (!RoleAccess.CanChangeInventoryThroughTransaction(currentUser.Role))
        {
            ShowAction("Действие не выполнено: у этой роли нет права проводить продажи или возвраты.");
            return false;
        }

        var product = selectedProduct ?? products.FirstOrDefault();
        if (product is null)
        {
            ShowAction("Действие не выполнено: нет товара для добавления.");
            return false;
        }

        try
        {
            // If CreateLine throws, no stock has been touched yet.
            var line = saleService.CreateLine(product, selectedUnit, selectedQuantity, kind);
            IReadOnlyList<InventoryMovement> movements;
            if (kind == SaleLineKind.Return)
            {
                movements = ApplyReturn(product, line);
            }
            else
            {
                // The movement reason is OwnerWithdrawal or Sale, depending on the line kind.
                var deduction = inventoryService.DeductFifo(
                    product,
                    lots,
                    selectedUnit,
                    selectedQuantity,
                    kind == SaleLineKind.OwnerWithdrawal ? InventoryMovementReason.OwnerWithdrawal : InventoryMovementReason.Sale,
                    null,
                    currentUser.Id,
                    DateTimeOffset.UtcNow,
                    true);
                // lots is replaced only after DeductFifo returns, so a failed deduction leaves the
                // previous lot list in place.
                lots = [.. deduction.UpdatedLots];
                movements = deduction.Movements;
            }

            currentLines.Add(line);
            // Keeps the movements for this line under the line's id.
            currentLineMovements[line.Id] = movements;
            // Only withdrawals and returns get a cart audit event here; ordinary sale lines do
            // not.
            if (kind == SaleLineKind.OwnerWithdrawal)
            {
                currentCartAuditEvents.Add(AddAudit(AuditAction.OwnerWithdrawalAdded, nameof(SaleLine), line.Id, new { line.ProductNameRu, line.Quantity, line.Unit }));
            }
            else if (kind == SaleLineKind.Return)
            {
                currentCartAuditEvents.Add(AddAudit(AuditAction.ReturnAction, nameof(SaleLine), line.Id, new { line.ProductNameRu, line.Quantity, line.Unit, ReturnType = "Return" }));
            }
            RefreshAll(ScanBox.Text);
            ShowAction($"{LineKindAction(kind)}: {line.ProductNameRu}, {line.Quantity:0.###} {UnitDisplayName(product, line.Unit)}.");
            ScanBox.Text = string.Empty;
            _ = ScanBox.Focus(FocusState.Programmatic);
            return true;
        }
        catch (Exception ex)
        {
            ShowAction($"Действие не выполнено: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Adds the returned base quantity to the product's most recently received lot and returns one
    /// CustomerReturn movement for it. A product with no lot throws before anything changes.
    /// </summary>
    private IReadOnlyList<InventoryMovement> ApplyReturn(Product product, SaleLine line)
    {
        var lot = lots.Where(x => x.ProductId == product.Id).OrderByDescending(x => x.ReceivedAtUtc).FirstOrDefault()
            ?? throw new LandeVioDomainException("Для возврата нужна существующая партия товара.");
        var index = lots.FindIndex(x => x.Id == lot.Id);
        // Swaps in a modified copy of the lot at its original index in the list.
        lots[index] = lot with { QuantityBase = lot.QuantityBase + line.QuantityBase };
        return [new InventoryMovement(Guid.NewGuid(), product.StoreId, product.Id, lot.Id, line.QuantityBase, InventoryMovementReason.CustomerReturn, null, currentUser.Id, DateTimeOffset.UtcNow, "Customer return")];
    }

    /// <summary>
    /// Creates each event with the hash of the one before it, then stores the new event's hash for
    /// the next call. That makes the order of calls significant. The event is returned so the
    /// caller can also keep it with the cart.
    /// </summary>
    private AuditEvent AddAudit(AuditAction action, string entityType, Guid entityId, object payload)
    {
        var next = AuditEvent.Create(storeId, currentUser.Id, sessionId, action, entityType, entityId, DateTimeOffset.UtcNow, payload, previousAuditHash);
        previousAuditHash = next.Hash;
        auditEvents.Add(next);
        return next;
    }
}
