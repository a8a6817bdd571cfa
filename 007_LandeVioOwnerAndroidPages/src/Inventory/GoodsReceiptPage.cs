/*
 * Collects a goods receipt from a supplier: the supplier, an invoice number and date, and lines of
 * product, batch, expiry, quantity, purchase cost and sale price. It then posts the receipt to the
 * mobile API or, with no network or on an exception, hands it to the offline queue. The `lines`
 * list holds the form's state, and RenderLines rebuilds the visible rows and total from it after
 * each change. `pendingReceiptId` is the receipt's idempotency key: created on the first submit,
 * kept across failed attempts, and cleared when the receipt succeeds or its contents change. The
 * `busy` flag keeps two submits from overlapping.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using LandeVio.Owner.Android;
using System.Net.Http.Json;

namespace LandeVio.Owner.Android.Pages.Inventory;

public sealed class GoodsReceiptPage : ContentPage
{
    /// <summary>
    /// Shared services are fetched once, when the page is constructed, and used for the page's
    /// whole lifetime.
    /// </summary>
    private readonly SessionState session = AppServices.Get<SessionState>();
    private readonly ApiClient api = AppServices.Get<ApiClient>();
    private readonly SnapshotStore snapshots = AppServices.Get<SnapshotStore>();
    private readonly OfflineQueue queue = AppServices.Get<OfflineQueue>();

    private readonly Label statusLabel;
    private readonly Button supplierButton;
    private readonly Entry invoiceEntry;
    private readonly DatePicker invoiceDatePicker;
    private readonly Switch payableSwitch;
    private readonly VerticalStackLayout linesHost = new() { Spacing = 8 };
    private readonly Label totalLabel;
    private readonly Button submitButton;

    private readonly List<LineVm> lines = new();
    private SupplierDto? supplier;
    private bool busy;
    /// <summary>
    /// Stays null until SubmitAsync runs. After an error response it keeps its value, so
    /// resubmitting the same receipt sends the same id. It is nulled again on supplier change, line
    /// add or remove, and success.
    /// </summary>
    private Guid? pendingReceiptId;

    public GoodsReceiptPage()
    {
        Title = "Приёмка товара";
        BackgroundColor = Theme.Background;

        statusLabel = UI.Muted("Готово.");
        supplierButton = UI.SoftButton("Выбрать поставщика");
        supplierButton.Clicked += async (_, _) => await PickSupplierAsync();
        // The default invoice number is a local timestamp to the minute, so two receipts opened in
        // the same minute get the same suggestion.
        invoiceEntry = UI.Entry("Номер накладной", $"INV-{DateTime.Now:yyyyMMdd-HHmm}", false);
        invoiceDatePicker = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yyyy", BackgroundColor = Colors.White, TextColor = Theme.TextPrimary, HeightRequest = 48 };
        var addLine = UI.SoftButton("+ Добавить строку");
        addLine.Clicked += async (_, _) => await AddLineAsync();
        totalLabel = new Label { Text = "Сумма закупки: 0 TJS", FontSize = 17, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary };
        payableSwitch = new Switch { IsToggled = true, OnColor = Theme.Primary };
        var payableRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        payableRow.Add(new Label { Text = "Создать долг поставщику", FontSize = 16, TextColor = Theme.TextPrimary, VerticalOptions = LayoutOptions.Center }, 0, 0);
        payableRow.Add(payableSwitch, 1, 0);
        submitButton = UI.PrimaryButton("Провести приёмку");
        submitButton.HeightRequest = 52;
        submitButton.Clicked += async (_, _) => await SubmitAsync();

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };
        root.Add(new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(16, 22, 16, 24),
                Spacing = 14,
                Children =
                {
                    UI.Card(new VerticalStackLayout { Spacing = 10, Children = {
                        UI.TitleWithIcon(Icons.Description, Theme.AccentTeal, Theme.AccentTealSoft, "Накладная"),
                        supplierButton, invoiceEntry, invoiceDatePicker
                    }}),
                    UI.Card(new VerticalStackLayout { Spacing = 10, Children = {
                        UI.TitleWithIcon(Icons.Inventory, Theme.AccentIndigo, Theme.AccentIndigoSoft, "Строки"),
                        linesHost,
                        addLine
                    }}),
                    UI.Card(new VerticalStackLayout { Spacing = 10, Children = { totalLabel, payableRow, submitButton } })
                }
            }
        }, 0, 0);
        root.Add(new VerticalStackLayout
        {
            Children =
            {
                new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                new Border
                {
                    BackgroundColor = Colors.White,
                    StrokeThickness = 0,
                    Padding = new Thickness(14, 10),
                    Content = statusLabel
                }
            }
        }, 0, 1);
        Content = root;
        // Called once here so the empty state appears and the total reads 0 before any line
        // exists.
        RenderLines();
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs every time the page appears, so PickSupplierAsync reads `snapshots.Suppliers` after
        // this reload attempt.
        snapshots.TryLoadCached();
    }

    private async Task PickSupplierAsync()
    {
        // Suppliers are sorted by name before numbering. The sheet labels and the list share that
        // order, so the label's index in `names` is also the supplier's index.
        var suppliers = snapshots.Suppliers.OrderBy(x => x.Name).ToList();
        if (suppliers.Count == 0) { SetStatus("Сначала создайте поставщика: Склад → Поставщики."); return; }
        var names = suppliers.Select((x, i) => $"{i + 1}. {x.Name}").ToArray();
        var choice = await DisplayActionSheet("Поставщик", "Отмена", null, names);
        // A null or blank result means the sheet was dismissed. Either that or the cancel button
        // leaves the current supplier unchanged.
        if (string.IsNullOrWhiteSpace(choice) || choice == "Отмена") return;
        // Entries are numbered, so of two suppliers that share a name the tapped one is picked.
        supplier = suppliers.ElementAtOrDefault(Array.IndexOf(names, choice));
        supplierButton.Text = supplier?.Name ?? "Выбрать поставщика";
        pendingReceiptId = null; // новый состав = новый идемпотентный чек
    }

    private async Task AddLineAsync()
    {
        // The picker reports the chosen product through a callback. The callback starts the prompt
        // sequence without awaiting it, so the prompts run on this page after the callback
        // returns.
        await Navigation.PushAsync(new ProductPickerPage(product =>
        {
            _ = AddLineForProductAsync(product);
        }));
    }

    private async Task AddLineForProductAsync(ProductDto product)
    {
        // Each of the five prompts returns null on cancel, which abandons the whole line. Nothing
        // is added until every prompt succeeds.
        var batchText = await DisplayPromptAsync("Партия (необязательно)", product.NameRu, "Далее", "Отмена", initialValue: "");
        if (batchText is null) return;
        var batch = string.IsNullOrWhiteSpace(batchText) ? null : batchText.Trim();

        var expiryText = await DisplayPromptAsync("Срок годности (необязательно)",
            "Формат: гггг-мм-дд, пусто = без срока", "Далее", "Отмена", initialValue: "");
        if (expiryText is null) return;

        DateOnly? expiry = null;
        if (!string.IsNullOrWhiteSpace(expiryText))
        {
            // The text is parsed with the invariant culture, so "2027-01-31" is accepted. An
            // unparsable date aborts the line with a status message instead of saving it with no
            // expiry.
            if (!DateOnly.TryParse(expiryText.Trim(), System.Globalization.CultureInfo.InvariantCulture, out var parsedExpiry))
            { SetStatus("Дата не принята. Пример: 2027-01-31 (или пусто — без срока)."); return; }
            expiry = parsedExpiry;
        }

        var quantityText = await DisplayPromptAsync("Количество", $"Сколько поступило (базовых единиц): {product.NameRu}",
            "Далее", "Отмена", initialValue: "1", keyboard: Keyboard.Numeric);
        if (quantityText is null) return;
        // Quantity must be strictly positive. Cost and sale price below accept zero, so a free or
        // unpriced line can still be received.
        if (!Formats.TryParseDecimal(quantityText, out var quantity) || quantity <= 0)
        { SetStatus("Количество не принято."); return; }

        var costText = await DisplayPromptAsync("Цена закупки", "За базовую единицу, TJS", "Далее", "Отмена",
            keyboard: Keyboard.Numeric, initialValue: "0");
        if (costText is null) return;
        if (!Formats.TryParseDecimal(costText, out var cost) || cost < 0)
        { SetStatus("Цена закупки не принята."); return; }

        // The sale-price prompt is prefilled with the product's current primary price in "0.##"
        // invariant form. For example, 12.50 shows as "12.5", so accepting it unchanged keeps the
        // existing price.
        var currentPrice = Formats.PrimaryPrice(product);
        var priceText = await DisplayPromptAsync("Цена продажи", "За базовую единицу, TJS", "Добавить", "Отмена",
            keyboard: Keyboard.Numeric,
            initialValue: currentPrice.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        if (priceText is null) return;
        if (!Formats.TryParseDecimal(priceText, out var price) || price < 0)
        { SetStatus("Цена продажи не принята."); return; }

        // The product name is stored only for display. Only the GoodsReceiptLine goes into the
        // request.
        lines.Add(new LineVm(product.NameRu, new GoodsReceiptLine(
            product.Id, batch, expiry, quantity, cost, price)));
        pendingReceiptId = null; // состав изменился — новый чек
        RenderLines();
        SetStatus($"Строка добавлена: {product.NameRu}.");
    }

    private void RenderLines()
    {
        // Rows are rebuilt from scratch on each call, so `lines` is the only state that must be
        // kept correct.
        linesHost.Children.Clear();
        if (lines.Count == 0)
            linesHost.Children.Add(new EmptyStateView(Icons.Inventory2, "Добавьте строки накладной.", null, null, null, null));
        foreach (var line in lines)
        {
            var item = line;
            // The line total uses the purchase cost, not the sale price. For example, 3 × 12.5
            // gives 37.5 TJS.
            var lineTotal = line.Line.QuantityBase * line.Line.UnitCost;
            var remove = UI.GhostCloseButton();
            // Removing a line re-renders immediately, which also recomputes the total label.
            remove.Clicked += (_, _) => { lines.Remove(item); pendingReceiptId = null; RenderLines(); }; // состав изменился — новый чек

            var trailing = new HorizontalStackLayout
            {
                Spacing = 4,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    new Label
                    {
                        Text = $"{lineTotal:0.##} TJS",
                        FontAttributes = FontAttributes.Bold,
                        FontSize = 15,
                        TextColor = Theme.TextPrimary,
                        VerticalOptions = LayoutOptions.Center
                    },
                    remove
                }
            };
            // Empty batch and expiry parts are left out of the subtitle. A full one reads, for
            // example, "Партия A1 · до 2027-01-31 · 3 × 12.5".
            linesHost.Children.Add(new ListRow(
                line.ProductName,
                $"{(string.IsNullOrWhiteSpace(line.Line.BatchNumber) ? "" : $"Партия {line.Line.BatchNumber} · ")}" +
                $"{(line.Line.ExpirationDate is { } ex ? $"до {ex:yyyy-MM-dd} · " : "")}" +
                $"{line.Line.QuantityBase:0.###} × {line.Line.UnitCost:0.##}",
                trailing: trailing,
                leading: new Avatar(line.ProductName)));
        }
        // The total uses the same quantity × cost product as each row, so it equals the sum of the
        // shown line totals.
        totalLabel.Text = $"Сумма закупки: {lines.Sum(x => x.Line.QuantityBase * x.Line.UnitCost):0.##} TJS";
    }

    private async Task SubmitAsync()
    {
        // The busy flag blocks a second tap while a submit is in flight. Disabling the button
        // below covers the same window visually.
        if (busy) return;
        if (supplier is null) { SetStatus("Выберите поставщика."); return; }
        if (lines.Count == 0) { SetStatus("Добавьте хотя бы одну строку."); return; }
        // Validation returns before `busy` is set and before an id is generated, so a rejected
        // form leaves no idempotency key behind.
        if (session.StoreId == Guid.Empty || string.IsNullOrWhiteSpace(session.AccessToken))
        { SetStatus("Сначала войдите в LANDEVIO."); return; }

        // A blank invoice field is replaced with a fresh timestamp at submit time rather than the
        // one suggested when the page opened.
        var invoice = string.IsNullOrWhiteSpace(invoiceEntry.Text) ? $"INV-{DateTime.Now:yyyyMMdd-HHmm}" : invoiceEntry.Text.Trim();
        pendingReceiptId ??= Guid.NewGuid(); // retry-safe против двойного прихода

        var request = new GoodsReceiptRequest(session.StoreId, supplier.Id, invoice,
            DateOnly.FromDateTime(invoiceDatePicker.Date ?? DateTime.Today), lines.Select(x => x.Line).ToList(),
            payableSwitch.IsToggled, ReceiptId: pendingReceiptId);

        busy = true;
        submitButton.IsEnabled = false;
        try
        {
            // With no internet access, the request is queued without trying the network.
            if (Connectivity.Current.NetworkAccess != NetworkAccess.Internet)
            {
                await QueueReceiptAsync(request);
                return;
            }
            // Any exception thrown in this try block, not only a network failure, sends the same
            // request, ReceiptId included, to the offline queue.
            using var response = await api.PostAsJsonRawAsync("/api/mobile/goods-receipt", request);
            // On an error status, the server's error text is shown and the page stays open.
            // `pendingReceiptId` is kept for the retry.
            if (!response.IsSuccessStatusCode)
            {
                SetStatus(await Formats.ReadErrorAsync(response, "Приёмка не проведена."));
                return;
            }
            var result = await response.Content.ReadFromJsonAsync<GoodsReceiptResult>(ApiClient.JsonOptions);
            // The id is cleared before the snapshot refresh, so the next receipt gets a new key.
            // The page then closes.
            pendingReceiptId = null;
            SetStatus(result?.Message ?? "Приёмка проведена.");
            await snapshots.RefreshAsync(true);
            await Navigation.PopAsync();
        }
        catch
        {
            // сеть пропала во время отправки — сохраняем в офлайн-очередь
            await QueueReceiptAsync(request);
        }
        finally { busy = false; submitButton.IsEnabled = true; }
    }

    private async Task QueueReceiptAsync(GoodsReceiptRequest request)
    {
        // SubmitAsync always sets ReceiptId before calling this, so from that path the queued
        // entry keys on `pendingReceiptId`. A new Guid is only a fallback for a request without
        // one.
        queue.EnqueueReceipt(new PendingReceipt(
            request.ReceiptId ?? Guid.NewGuid(), request, DateTimeOffset.UtcNow));
        SetStatus("Приёмка сохранена в очереди — отправится при появлении сети.");
        await DisplayAlert("Офлайн", "Приёмка сохранена в очереди — отправится при появлении сети.", "OK");
        // The page closes after queuing too, so an offline receipt leaves the form just as a
        // successful one does.
        await Navigation.PopAsync();
    }
    private void SetStatus(string message) => statusLabel.Text = message;

    /// <summary>
    /// Pairs the display name with the request line. As a record, it compares by value when
    /// `lines.Remove` looks for the row to delete.
    /// </summary>
    private sealed record LineVm(string ProductName, GoodsReceiptLine Line);
}
