/*
 * Small lookup and filter helpers that the sales, inventory and recommendation screens use over
 * in-memory products, lots, sales and users, plus two helper classes for keyboard-driven dialogs.
 * Most helpers are pure LINQ queries that fall back to a placeholder name or null when nothing
 * matches. UnitChoiceSelection writes every list selection straight into the window's selectedUnit
 * and refreshes the screen. QuantityPrompt validates typed quantities before the dialog may close.
 * Both expose AcceptedFromEnter so the caller can tell a keyboard accept from a dismissal, since
 * closing through Hide does not report the primary button.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using LandeVio.Application.Recommendations;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using Windows.System;

namespace LandeVio.App.WinUI;

/// <summary>Lookups for recommendations, expiry reminders, sale history and small input dialogs.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Compares the local calendar date of completion, inclusively. For example, a sale completed
    /// at 23:30 local time on the day before windowFrom is excluded even if its UTC date differs.
    /// </summary>
    private static IEnumerable<SaleTransaction> SalesFrom(IEnumerable<SaleTransaction> sales, DateOnly windowFrom) =>
        sales.Where(t => DateOnly.FromDateTime(t.CompletedAtUtc.LocalDateTime) >= windowFrom);

    /// <summary>
    /// Returns the Russian name, or a generic "product" label when the id is not found.
    /// </summary>
    private static string RecommendationProductName(IReadOnlyList<Product> products, Guid id) =>
        products.FirstOrDefault(p => p.Id == id)?.NameRu ?? "Товар";

    /// <summary>
    /// Keeps lots with stock whose expiry is on or before the cutoff, so lots that have already
    /// expired are included and lots without a date are not. A missing batch number is shown as a
    /// dash.
    /// </summary>
    private static IEnumerable<NearExpiryItem> NearExpiryItems(
        IEnumerable<InventoryLot> lots,
        IReadOnlyList<Product> products,
        DateOnly nearExpiryCutoff) =>
        lots
            .Where(l => l.QuantityBase > 0m && l.ExpirationDate is { } expiration && expiration <= nearExpiryCutoff)
            .Select(l => new NearExpiryItem(
                l.ProductId,
                RecommendationProductName(products, l.ProductId),
                l.BatchNumber ?? "—",
                l.ExpirationDate!.Value,
                (double)l.QuantityBase,
                (double)l.UnitCost.Amount));

    /// <summary>
    /// Builds one row per cashier group with the sale count and the average basket total. An id
    /// with no matching user gets a generic cashier label.
    /// </summary>
    private static IEnumerable<CashierBasket> CashierBaskets(
        IEnumerable<IGrouping<Guid, SaleTransaction>> salesByCashier,
        IReadOnlyList<UserAccount> users) =>
        salesByCashier.Select(g => new CashierBasket(
            g.Key,
            users.FirstOrDefault(u => u.Id == g.Key)?.DisplayName ?? "Кассир",
            g.Count(),
            g.Average(t => (double)SaleBasketTotal(t))));

    private static IEnumerable<Supplier> OtherSuppliers(IEnumerable<Supplier> suppliers, Guid supplierId) =>
        suppliers.Where(s => s.Id != supplierId);

    /// <summary>
    /// Subtracts unsaved pending quantities through a record copy, leaving the source lots
    /// unchanged. For example, a lot with 10 and a pending delta of 3 yields 7.
    /// </summary>
    private static IEnumerable<InventoryLot> ApplyPendingLotDeltas(
        IEnumerable<InventoryLot> lots,
        Dictionary<Guid, decimal> pendingDeltaByLot) =>
        lots.Select(lot => pendingDeltaByLot.TryGetValue(lot.Id, out decimal delta)
            ? lot with { QuantityBase = lot.QuantityBase - delta }
            : lot);

    private static SaleTransaction? FindPhoneSaleTransaction(IEnumerable<SaleTransaction> sales, PhoneSaleDto sale) =>
        sales.FirstOrDefault(x => x.Id == sale.Id);

    /// <summary>
    /// Returns copies of the movements with SaleId set to the transaction, so each movement points
    /// at its sale.
    /// </summary>
    private static IEnumerable<InventoryMovement> LinkMovementsToSale(
        IEnumerable<InventoryMovement> movements,
        SaleTransaction transaction) =>
        movements.Select(movement => movement with { SaleId = transaction.Id });

    /// <summary>
    /// Matching tries three things in order: the product id, then a case-insensitive name equal to
    /// the trimmed line name, and last a barcode equal to that same text. Products with a blank
    /// barcode are skipped in the last step.
    /// </summary>
    private static Product? MatchPhoneSaleProduct(IReadOnlyList<Product> products, PhoneSaleLineDto dto) =>
        products.FirstOrDefault(x => x.Id == dto.ProductId)
        ?? products.FirstOrDefault(x => string.Equals(x.NameRu, dto.ProductName.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? products.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Barcode)
            && string.Equals(x.Barcode, dto.ProductName.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns null when nothing is on the sales floor, when no lot qualifies, or when expiry is
    /// beyond the warning window. The chosen lot is the in-stock, not-yet-expired lot with the
    /// earliest date that IsLongTermExpiration does not flag.
    /// </summary>
    private ExpiryReminderRow? BuildExpiryReminderRow(Product product, DateOnly today)
    {
        decimal floorQuantity = SalesFloorQuantity(product.Id);
        if (floorQuantity <= 0m)
        {
            return null;
        }

        InventoryLot? nearest = lots
            .Where(lot => lot.ProductId == product.Id
                && lot.QuantityBase > 0m
                && lot.ExpirationDate >= today
                && !IsLongTermExpiration(lot.ExpirationDate))
            .OrderBy(lot => lot.ExpirationDate ?? DateOnly.MaxValue)
            .FirstOrDefault();
        if (nearest?.ExpirationDate is not { } expiration)
        {
            return null;
        }

        // For example, an expiry 5 days after today gives 5, which makes a row only when
        // PosExpiryWarningDays is 5 or more. Expiring today gives 0 and still makes a row.
        int daysLeft = expiration.DayNumber - today.DayNumber;
        if (daysLeft > PosExpiryWarningDays)
        {
            return null;
        }

        return new ExpiryReminderRow(product, nearest, floorQuantity, daysLeft);
    }

    private static Product? ProductForGroup(IReadOnlyList<Product> products, IGrouping<Guid, SaleLine> group) =>
        products.FirstOrDefault(x => x.Id == group.Key);

    /// <summary>
    /// Compares year and month on CompletedAtUtc's own offset, unlike SalesFrom, which converts to
    /// local time first.
    /// </summary>
    private static IEnumerable<SaleTransaction> SalesInMonth(IEnumerable<SaleTransaction> sales, DateTimeOffset monthStart) =>
        sales.Where(x => x.CompletedAtUtc.Year == monthStart.Year && x.CompletedAtUtc.Month == monthStart.Month);

    /// <summary>
    /// Only Sale lines become rows. Each row carries its product, or null when unknown, and the
    /// quantity still refundable.
    /// </summary>
    private IEnumerable<SaleHistoryRow> SaleHistoryRows(SaleTransaction sale) =>
        sale.Lines
            .Where(line => line.Kind == SaleLineKind.Sale)
            .Select(line => new SaleHistoryRow(
                sale,
                line,
                products.FirstOrDefault(product => product.Id == line.ProductId),
                RefundableRemaining(line)));

    private static void SelectFirstSaleHistoryRow(ListView list, List<SaleHistoryRow> rows)
    {
        // Selects the first row, or clears the selection with -1 when there are no rows, then
        // focuses the list so arrow keys work at once.
        list.SelectedIndex = rows.Count > 0 ? 0 : -1;
        list.Focus(FocusState.Programmatic);
    }

    private static Product? ProductForLine(IReadOnlyList<Product> products, SaleLine line) =>
        products.FirstOrDefault(product => product.Id == line.ProductId);

    private static void FocusAndSelectAll(TextBox quantityBox)
    {
        quantityBox.Focus(FocusState.Programmatic);
        quantityBox.SelectAll();
    }

    /// <summary>
    /// A source line must be a Sale line, so an id that belongs to a return line gives null.
    /// </summary>
    private static SaleLine? SourceSaleLine(IEnumerable<SaleLine> lines, Guid sourceLineId) =>
        lines.FirstOrDefault(line => line.Id == sourceLineId && line.Kind == SaleLineKind.Sale);

    /// <summary>
    /// Finds the return lines that point back to the given sale line through SourceSaleLineId.
    /// </summary>
    private static IEnumerable<SaleLine> ReturnLinesFor(IEnumerable<SaleLine> lines, Guid sourceLineId) =>
        lines.Where(line => line.Kind == SaleLineKind.Return && line.SourceSaleLineId == sourceLineId);

    private static IEnumerable<AuditEvent> AuditEventsForLine(IEnumerable<AuditEvent> audits, SaleLine line) =>
        audits.Where(audit => audit.EntityId == line.Id);

    private static InventoryLot? LotForMovement(IEnumerable<InventoryLot> lots, InventoryMovement movement) =>
        lots.FirstOrDefault(x => x.Id == movement.LotId);

    /// <summary>
    /// Handles the unit-picker dialog. Arrow keys cycle the list with wrap-around, each selection
    /// is applied to the window at once, and Enter or the accelerator closes the dialog with
    /// AcceptedFromEnter set. Dialog must be assigned before Accept can hide it.
    /// </summary>
    private sealed class UnitChoiceSelection
    {
        private readonly MainWindow owner;
        private readonly ListView list;
        private readonly IReadOnlyList<UnitChoice> unitChoices;

        public UnitChoiceSelection(MainWindow owner, ListView list, IReadOnlyList<UnitChoice> unitChoices)
        {
            this.owner = owner;
            this.list = list;
            this.unitChoices = unitChoices;
        }

        public ContentDialog? Dialog { get; set; }

        public bool AcceptedFromEnter { get; private set; }

        public bool IsCurrent(UnitChoice choice) => choice.Unit == owner.selectedUnit;

        private void Move(int offset)
        {
            // Wraps in both directions. With 3 choices, going back from index 0 gives (0 - 1 + 3)
            // % 3 = 2, and going forward from no selection (-1) gives index 0.
            list.SelectedIndex = (list.SelectedIndex + offset + unitChoices.Count) % unitChoices.Count;
        }

        private void ApplySelection()
        {
            if (list.SelectedItem is not UnitChoice choice)
            {
                return;
            }

            // Applying on every selection change previews the unit right away, refreshing with the
            // current scan text before the dialog closes.
            owner.selectedUnit = choice.Unit;
            owner.RefreshAll(owner.ScanBox.Text);
        }

        private void Accept()
        {
            if (list.SelectedItem is not UnitChoice)
            {
                return;
            }

            AcceptedFromEnter = true;
            // Closing through Hide makes ShowAsync report no button, so AcceptedFromEnter is how
            // the caller learns the choice was accepted.
            Dialog?.Hide();
        }

        public void List_SelectionChanged(object sender, SelectionChangedEventArgs args) => ApplySelection();

        public void List_KeyDown(object sender, KeyRoutedEventArgs args)
        {
            if (args.Key is VirtualKey.Left or VirtualKey.Up)
            {
                Move(-1);
                args.Handled = true;
                return;
            }

            if (args.Key is VirtualKey.Right or VirtualKey.Down)
            {
                Move(1);
                args.Handled = true;
                return;
            }

            if (args.Key == VirtualKey.Enter && list.SelectedItem is UnitChoice)
            {
                Accept();
                args.Handled = true;
            }
        }

        /// <summary>
        /// Accepts whatever key triggered it; Accept itself does nothing when no choice is
        /// selected.
        /// </summary>
        public void Accelerator_Invoked(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            Accept();
            args.Handled = true;
        }

        public void Dialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // The primary button cannot close the dialog until a unit is selected.
            if (list.SelectedItem is not UnitChoice)
            {
                args.Cancel = true;
            }
        }

        public void Dialog_Loaded(object sender, RoutedEventArgs args) => list.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Quantity entry dialog. The text is parsed with the invariant culture after ',' is read as
    /// '.', so either serves as the decimal separator, and only values above 0 are accepted.
    /// </summary>
    private sealed class QuantityPrompt
    {
        private readonly MainWindow owner;
        private readonly TextBox quantityBox;

        public QuantityPrompt(MainWindow owner, TextBox quantityBox)
        {
            this.owner = owner;
            this.quantityBox = quantityBox;
        }

        public ContentDialog? Dialog { get; set; }

        public decimal AcceptedQuantity { get; private set; }

        public bool AcceptedFromEnter { get; private set; }

        /// <summary>
        /// Accepts both "1,5" and "1.5" as 1.5. Empty text, "0", negative values and non-numbers
        /// are rejected with a message, and the text is reselected for retyping.
        /// </summary>
        private bool TryAccept()
        {
            if (!decimal.TryParse(
                    quantityBox.Text.Replace(',', '.'),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out decimal value)
                || value <= 0m)
            {
                owner.ShowAction("Количество не принято: введите число больше 0.");
                FocusAndSelectAll(quantityBox);
                return false;
            }

            AcceptedQuantity = value;
            return true;
        }

        public void QuantityBox_KeyDown(object sender, KeyRoutedEventArgs args)
        {
            // Enter closes the dialog only when the text parses; otherwise the dialog stays open
            // with the error shown.
            if (args.Key == VirtualKey.Enter && TryAccept())
            {
                AcceptedFromEnter = true;
                args.Handled = true;
                Dialog?.Hide();
                return;
            }

            // Escape closes without setting AcceptedFromEnter or AcceptedQuantity.
            if (args.Key == VirtualKey.Escape)
            {
                args.Handled = true;
                Dialog?.Hide();
            }
        }

        public void Dialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            if (!TryAccept())
            {
                args.Cancel = true;
            }
        }

        /// <summary>
        /// Selecting all the text on load lets the first keystroke replace the prefilled quantity.
        /// </summary>
        public void Dialog_Loaded(object sender, RoutedEventArgs args) => FocusAndSelectAll(quantityBox);
    }
}
