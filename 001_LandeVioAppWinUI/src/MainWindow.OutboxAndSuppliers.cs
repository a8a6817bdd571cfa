/*
 * Pushes the store's queued outbox events to the sync server and handles the related inventory and
 * supplier screens of the main window. A manual sync and a timed auto-flush both go through
 * PushPendingOutboxAsync, which an interlocked flag keeps to one run at a time; the auto-flush
 * spaces out failed attempts with a growing, capped delay held in shared fields. Supplier handlers
 * soft-delete catalog items, build a supplier's history, and start invoice imports whose review
 * rows get supplier-specific defaults and status text. Product helpers find or create products and
 * add or update named measurement units, replacing the shared products list and the selection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Net.NetworkInformation;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI;
using Windows.UI;
using Windows.System;
using Windows.ApplicationModel.DataTransfer;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Security;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Sync;
using LandeVio.Domain;
using DomainAuditAction = LandeVio.Domain.AuditAction;
using LandeVio.Application;
using LandeVio.Application.Importing;
using LandeVio.Application.Sessions;
using WinRT.Interop;
using Windows.Graphics;
using LibVLCSharp.Shared;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Backs up, pushes, optionally ends cashier sessions on the server, backs up again, then
    /// reports the remaining queue; any exception skips to a branch that only refreshes the pending
    /// count and failure text. RefreshAll and copying lastActionMessage into the feedback text run
    /// on both paths.
    /// </summary>
    private async Task SynchronizePendingEventsAsync(bool closeSession)
    {
        try
        {
            await CreateLocalBackupAsync("before-sync");
            var pending = await localStore.GetPendingOutboxEventsForStoreAsync(storeId);
            // Session ids are taken before the push, so sessions whose events get sent are still
            // ended; the current session is always included, even with nothing queued, and
            // Distinct drops repeats.
            var pendingSessionIds = pending
                .Select(x => x.SessionId)
                .Append(sessionId)
                .Distinct()
                .ToList();
            var push = await PushPendingOutboxAsync();
            if (push.Attempted && push.Error is null)
            {
                // Runs only after a push that was attempted and reported no error, including a
                // partial acceptance with no error text.
                LicenseGate.RefreshValidationCacheAfterSync();
            }
            if (closeSession && currentUser.Role == UserRole.Cashier && cashierSessionStarted)
            {
                if (syncClient.IsAuthenticated)
                {
                    // Each session end has its own try so one failure does not stop the rest;
                    // failures are ignored, and 0 and null are passed for the request's other two
                    // arguments.
                    foreach (var pendingSessionId in pendingSessionIds)
                    {
                        try
                        {
                            await syncClient.EndSessionAsync(new EndCashierSessionRequest(pendingSessionId, 0, null));
                        }
                        catch
                        {
                        }
                    }
                }
                // Both local flags change whether or not the client was authenticated or any
                // server call succeeded.
                cashierSessionStarted = false;
                cashierSessionClosed = true;
            }
            ApplyRoleAccess();
            await CreateLocalBackupAsync("after-sync");
            var pendingSummary = await localStore.GetPendingSyncSummaryAsync(storeId);
            lastKnownPendingSyncCount = pendingSummary.PendingCount;
            SetLastSyncIndicator(pendingSummary.LastSyncedAtUtc);
            AddAudit(DomainAuditAction.Sync, nameof(SyncOutboxEvent), sessionId, new { LocalPending = pending.Count, Sent = push.SentCount, Remaining = pendingSummary.PendingCount, Pushed = push.Attempted });
            // A finished push reports its count, a failed or partial one also the remaining queue
            // and error; when nothing was attempted, the busy case gets its own text and every
            // other case uses the not-configured text.
            var pushPart = push.Attempted
                ? push.Error is null ? $"на сервер отправлено {push.SentCount}" : $"отправлено {push.SentCount}, не принято {pendingSummary.PendingCount} (будет автоповтор): {push.Error}"
                : push.Busy ? "синхронизация уже выполняется" : "сервер не настроен";
            // Success is judged by the queue left on the device, not by the push result, so an
            // empty queue with no push still counts as synced.
            var synced = pendingSummary.PendingCount == 0;
            SessionText.Text = synced ? "Онлайн" : "Онлайн · есть неотправленные";
            if (synced)
            {
                PlaySuccessAnimation(closeSession ? "Смена закрыта" : "Синхронизировано");
                ShowAction(closeSession
                    ? $"Смена закрыта. Синхронизация: {pushPart}; в очереди на устройстве 0."
                    : $"Синхронизировано: {pushPart}; в очереди на устройстве 0.");
            }
            else
            {
                ShowAction(closeSession
                    ? $"Смена закрыта на устройстве, но {pendingSummary.PendingCount} операций ещё не отправлены ({pushPart}) — нажмите «Синхронизировать», данные не потеряются."
                    : $"Часть данных не синхронизирована: в очереди на устройстве {pendingSummary.PendingCount} ({pushPart}). Повторите синхронизацию, когда сервер доступен.");
            }
        }
        catch (Exception ex)
        {
            // The failure branch shows the exception message and a session text that depends on
            // whether the shift was being closed.
            var pendingSummary = await localStore.GetPendingSyncSummaryAsync(storeId);
            lastKnownPendingSyncCount = pendingSummary.PendingCount;
            ApplyRoleAccess();
            SessionText.Text = closeSession ? "Смена требует повторной синхронизации" : "Синхронизация не выполнена";
            ShowAction($"Синхронизация не выполнена: {ex.Message}.");
        }

        RefreshAll();
        ActionFeedbackText.Text = lastActionMessage;
    }

    /// <summary>
    /// Returns Attempted false with Busy true when another push holds the flag, and Attempted false
    /// with Busy false for an empty queue or an unauthenticated client. SentCount is the number of
    /// keys the server accepted.
    /// </summary>
    private async Task<(bool Attempted, int SentCount, string? Error, bool Busy)> PushPendingOutboxAsync()
    {
        if (Interlocked.CompareExchange(ref outboxPushInFlight, 1, 0) != 0)
        {
            // Another push is already running; report Busy so the caller
            // can say "already syncing".
            return (false, 0, null, true);
        }
        try
        {
            // The queue is read only after the flag is taken, so two overlapping callers never
            // send the same snapshot.
            var pending = await localStore.GetPendingOutboxEventsForStoreAsync(storeId);
            if (pending.Count == 0 || !syncClient.IsAuthenticated)
            {
                return (false, 0, null, false);
            }
            try
            {
                var result = await syncClient.PushLogoutAsync(new SyncPushRequest(storeId, sessionId, pending));
                if (result.Success)
                {
                    // Only the accepted idempotency keys are marked synced, stamped with the
                    // server's time rather than the device clock.
                    await localStore.MarkOutboxEventsSyncedAsync(result.AcceptedIdempotencyKeys, result.ServerTimeUtc);
                    var accepted = result.AcceptedIdempotencyKeys.Count;
                    // Partial acceptance, e.g. 10 pending and 7 accepted: the 7 are marked synced,
                    // the store's events are marked failed with the server errors or "accepted 7
                    // of 10", and (true, 7, error) is returned.
                    if (accepted < pending.Count)
                    {
                        var partialError = result.Errors.Count > 0 ? string.Join("; ", result.Errors) : $"сервер принял {accepted} из {pending.Count}";
                        await localStore.MarkOutboxEventsFailedForStoreAsync(storeId, partialError);
                        return (true, accepted, partialError, false);
                    }
                    return (true, accepted, null, false);
                }
                // A rejected push still returns the accepted-key count reported by the server,
                // although none of those keys were marked synced here.
                var errors = result.Errors.Count > 0 ? string.Join("; ", result.Errors) : "сервер отклонил синхронизацию";
                await localStore.MarkOutboxEventsFailedForStoreAsync(storeId, errors);
                return (true, result.AcceptedIdempotencyKeys.Count, errors, false);
            }
            catch (Exception ex)
            {
                // Any exception from the request or from marking events is recorded against the
                // store's events and reported with a sent count of 0.
                await localStore.MarkOutboxEventsFailedForStoreAsync(storeId, ex.Message);
                return (true, 0, ex.Message, false);
            }
        }
        finally
        {
            // Clearing the flag in finally also covers failures of the initial queue read, so a
            // thrown read never leaves later pushes reporting Busy.
            Interlocked.Exchange(ref outboxPushInFlight, 0);
        }
    }

    /// <summary>
    /// Runs only when no auto-flush is in progress, a user is logged in, the client is
    /// authenticated and the retry time has passed. It uses a plain bool guard of its own in
    /// addition to the push's interlocked flag.
    /// </summary>
    private async Task TryAutoFlushPendingAsync()
    {
        if (autoFlushBusy || !userLoggedIn || !syncClient.IsAuthenticated || DateTimeOffset.UtcNow < nextAutoFlushUtc) return;
        autoFlushBusy = true;
        try
        {
            var push = await PushPendingOutboxAsync();
            if (!push.Attempted)
            {
                // Nothing was attempted: the queue is empty or the server isn't signed in.
                if (!push.Busy)
                {
                    // When the push was skipped because another one is running, the backoff and
                    // retry time stay as they were.
                    autoFlushBackoff = TimeSpan.Zero;
                    nextAutoFlushUtc = DateTimeOffset.MinValue;
                }
                return;
            }
            if (push.Error is null)
            {
                // Flush succeeded: reset the backoff so normal sync cadence resumes.
                autoFlushBackoff = TimeSpan.Zero;
                nextAutoFlushUtc = DateTimeOffset.MinValue;
                // The pending summary is read again after the push so the indicator reflects
                // events queued meanwhile.
                var pendingSummary = await localStore.GetPendingSyncSummaryAsync(storeId);
                lastKnownPendingSyncCount = pendingSummary.PendingCount;
                SetLastSyncIndicator(pendingSummary.LastSyncedAtUtc);
                SessionText.Text = pendingSummary.PendingCount == 0 ? "Онлайн" : "Онлайн · есть неотправленные";
            }
            else
            {
                // Push failed - back off exponentially (capped) before the next attempt.
                autoFlushBackoff = NextAutoFlushBackoff(autoFlushBackoff);
                // Example: starting with no backoff, the first failure waits the minimum, the
                // second twice that, and so on up to the maximum.
                nextAutoFlushUtc = DateTimeOffset.UtcNow + autoFlushBackoff;
                var pendingSummary = await localStore.GetPendingSyncSummaryAsync(storeId);
                lastKnownPendingSyncCount = pendingSummary.PendingCount;
                SessionText.Text = $"Офлайн · {pendingSummary.PendingCount} неотправленных";
            }
        }
        catch
        {
            // Errors thrown here, for example from the summary read, also grow the backoff; the
            // status uses the last known count because the store may be the failing part.
            autoFlushBackoff = NextAutoFlushBackoff(autoFlushBackoff);
            nextAutoFlushUtc = DateTimeOffset.UtcNow + autoFlushBackoff;
            SessionText.Text = $"Офлайн · {lastKnownPendingSyncCount} неотправленных";
        }
        finally
        {
            autoFlushBusy = false;
        }
    }

    /// <summary>
    /// A zero or negative current delay starts at the minimum; otherwise the delay doubles in ticks
    /// and is capped at the maximum, so minimum, 2×, 4× … until the cap.
    /// </summary>
    private static TimeSpan NextAutoFlushBackoff(TimeSpan current)
        => current <= TimeSpan.Zero ? MinAutoFlushBackoff : TimeSpan.FromTicks(Math.Min((current.Ticks * 2), MaxAutoFlushBackoff.Ticks));

    /// <summary>
    /// The product comes from the selected inventory row, then the last selected product, then the
    /// first product in the list.
    /// </summary>
    private async void EditInventoryMeasurements_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        var product = (InventoryList.SelectedItem as InventoryRow)?.Product
            ?? selectedProduct
            ?? products.FirstOrDefault();
        if (product is null)
        {
            ShowAction("Единицы не открыты: выберите товар на складе.");
            return;
        }
        await EditMeasurementsForProductAsync(product);
    }

    /// <summary>
    /// Selecting a row sets the active unit to the first sellable unit, or the base unit if none is
    /// sellable; clearing the selection keeps the previous product.
    /// </summary>
    private void InventoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (InventoryList.SelectedItem is InventoryRow row)
        {
            selectedProduct = row.Product;
            selectedUnit = row.Product.Units.FirstOrDefault(x => x.IsSellable)?.Unit ?? row.Product.BaseUnit;
            UpdateMeasurementBar();
        }
    }

    /// <summary>
    /// With no supplier selected, or no list yet, the alphabetically first supplier is used; null
    /// only when there are no suppliers.
    /// </summary>
    private Supplier? SelectedSupplier()
        => (SupplierList?.SelectedItem as SupplierRow)?.Supplier
           ?? suppliers.OrderBy(x => x.Name).FirstOrDefault();

    private void SupplierList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => RefreshSupplierItemRows();

    private async void RemoveSupplierItem_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        var row = SupplierItemList.SelectedItem as SupplierItemRow;
        if (row is null)
        {
            ShowAction("Товар не удален: выберите строку в списке поставщика.");
            return;
        }
        // Matching is by item Id, so a row whose item was already removed from the list is
        // reported rather than changed.
        var index = supplierItems.FindIndex(x => x.Id == row.Item.Id);
        if (index < 0)
        {
            ShowAction("Товар не удален: запись уже отсутствует.");
            return;
        }
        // Deactivate by delta instead of replacing whole collections.
        supplierItems[index] = row.Item with { IsActive = false };
        // The audit entry is added before persisting and marks the item as archived, matching the
        // IsActive false replacement.
        AddAudit(DomainAuditAction.Delete, nameof(SupplierCatalogItem), row.Item.Id, new { Supplier = row.Supplier.Name, ProductRu = row.Item.ProductNameRu, Archived = true });
        await PersistReferenceDataChangeAsync();
        PlaySuccessAnimation("Товар удален");
        RefreshAll();
        ShowAction($"Товар удален из поставщика: {row.Supplier.Name} · {row.Item.ProductNameRu}.");
    }

    private async void SupplierInfo_Click(object sender, RoutedEventArgs e)
    {
        var supplier = SelectedSupplier();
        if (supplier is null)
        {
            ShowAction("Выберите поставщика для просмотра информации.");
            return;
        }

        await ShowSupplierCardAsync(supplier);
    }

    private IReadOnlyList<string> SupplierHistoryFor(Supplier supplier, IReadOnlyList<SupplierPayment> payments)
    {
        var lines = new List<(DateTimeOffset At, string Text)>();
        // Audit entries match when their payload mentions the supplier's Id or name, ignoring
        // case. The count is limited to 30.
        lines.AddRange(auditEvents
            .Where(audit => audit.PayloadJson.Contains(supplier.Id.ToString(), StringComparison.OrdinalIgnoreCase) || audit.PayloadJson.Contains(supplier.Name, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(audit => audit.OccurredAtUtc)
            .Take(30)
            .Select(audit => (audit.OccurredAtUtc, $"{audit.OccurredAtUtc.LocalDateTime:dd.MM.yyyy HH:mm} · {audit.Action} · {ShortJson(audit.PayloadJson)}")));
        // Only the 20 newest payments are added; a missing note shows a "no note" text and amounts
        // use two decimals.
        lines.AddRange(payments
            .OrderByDescending(x => x.OccurredAtUtc)
            .Take(20)
            .Select(payment => (payment.OccurredAtUtc, $"{payment.OccurredAtUtc.LocalDateTime:dd.MM.yyyy HH:mm} · оплата/зачет · {payment.Amount.Amount:0.00} {payment.Amount.Currency} · {payment.Note ?? "без заметки"}")));
        // The lines are sorted by their entries' time, newest first. With no audit or payment
        // lines, a single placeholder line is returned.
        return lines.Count == 0
            ? new[] { "Истории пока нет." }
            : lines.OrderByDescending(x => x.At).Select(x => x.Text).ToList();
    }

    /// <summary>
    /// Collapses every whitespace run to one space and cuts the result to 220 characters plus
    /// "...", e.g. a 300-character payload becomes 223 characters; null becomes an empty string.
    /// </summary>
    private static string ShortJson(string value)
    {
        value = System.Text.RegularExpressions.Regex.Replace(value ?? string.Empty, "\\s+", " ");
        return value.Length <= 220 ? value : value[..220] + "...";
    }

    /// <summary>
    /// A catalog-only import uses the supplier selected in the list and asks via dialog only when
    /// there is none.
    /// </summary>
    private async void ImportSupplierInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        var supplier = SelectedSupplier() ?? await SelectInvoiceSupplierAsync();
        if (supplier is null)
        {
            ShowAction("Импорт накладной отменен: сначала выберите или добавьте поставщика.");
            return;
        }
        await ImportSupplierInvoiceAsync(SupplierImportMode.CatalogOnly, supplier);
    }

    /// <summary>
    /// An incoming-supply import always asks for the supplier, ignoring the list selection.
    /// </summary>
    private async void ImportIncomingPurchaseInvoice_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireDirectInventoryEdit()) return;
        var supplier = await SelectInvoiceSupplierAsync();
        if (supplier is null)
        {
            ShowAction("Импорт поставки отменен: сначала выберите поставщика.");
            return;
        }
        await ImportSupplierInvoiceAsync(SupplierImportMode.IncomingSupply, supplier);
    }

    /// <summary>
    /// Order matters: supplier name and missing manufacturer are filled first, then the import
    /// service recomputes row statuses against the products, and only then is the supplier suffix
    /// appended to those fresh statuses.
    /// </summary>
    private void AnnotateSupplierImportRows(IEnumerable<ImportReviewRow> rows, Supplier supplier, SupplierImportMode mode)
    {
        // A list is reused as is and any other sequence is materialized once, since it is walked
        // twice.
        var rowList = rows as IReadOnlyList<ImportReviewRow> ?? rows.ToList();
        foreach (var row in rowList)
        {
            row.SupplierName = supplier.Name;
            if (string.IsNullOrWhiteSpace(row.Manufacturer))
            {
                row.Manufacturer = supplier.Name;
            }
        }
        inventoryImportService.RefreshRowStatuses(rowList, products);
        foreach (var row in rowList)
        {
            RefreshSupplierImportRowState(row, supplier, mode, true);
        }
    }

    /// <summary>
    /// A row is linked only when its matched product, unless forced to be new, has an active
    /// catalog item for this supplier. With initializeDefault, linked rows and ready rows default
    /// to being added to the supplier catalog in either import mode.
    /// </summary>
    private void RefreshSupplierImportRowState(ImportReviewRow row, Supplier supplier, SupplierImportMode mode, bool initializeDefault)
    {
        var matchedProductId = row.ForceCreateNewProduct ? null : row.MatchedProductId;
        row.IsLinkedToSelectedSupplier = matchedProductId is Guid productId
            && supplierItems.Any(item => item.SupplierId == supplier.Id && item.ProductId == productId && item.IsActive);
        row.CanCommitAsIncomingSupply = row.IsReady && HasPositiveImportQuantity(row);
        if (initializeDefault)
        {
            row.ShouldAddToSupplierCatalog = row.IsLinkedToSelectedSupplier
                || row.IsReady && (mode == SupplierImportMode.IncomingSupply || mode == SupplierImportMode.CatalogOnly);
        }
        var status = row.Status;
        // Any earlier supplier suffix is cut off first so repeated calls replace it instead of
        // stacking, e.g. "X · поставщик: A" becomes "X" before the new suffix.
        var supplierMarker = status.IndexOf(" · поставщик:", StringComparison.Ordinal);
        if (supplierMarker >= 0)
        {
            status = status[..supplierMarker];
        }
        var supplierState = row.IsLinkedToSelectedSupplier
            ? row.ShouldAddToSupplierCatalog ? "прайс поставщика обновится" : "прайс поставщика не менять"
            : row.ShouldAddToSupplierCatalog ? "добавить товар этому поставщику" : "не добавлять к поставщику";
        // For incoming supply, a row without a positive quantity shows the no-quantity text
        // whatever its catalog choice.
        if (mode == SupplierImportMode.IncomingSupply && !HasPositiveImportQuantity(row))
        {
            supplierState = "нет количества для поставки";
        }
        row.Status = status + " · поставщик: " + supplierState;
    }

    /// <summary>
    /// Each normalized name is sent at most once while submittedCatalogNames holds it; the name is
    /// recorded before sending and the request task is not awaited.
    /// </summary>
    private void SubmitNewProductToCatalog(string name, decimal referencePrice, int packSize, string manufacturer)
    {
        var trimmedName = name?.Trim();
        if (string.IsNullOrWhiteSpace(trimmedName) || !syncClient.IsAuthenticated) return;
        if (!submittedCatalogNames.Add(LandeVio.Application.Catalog.CatalogNormalization.Normalize(trimmedName))) return;
        // Negative prices become 0 and others are rounded to two decimals with to-even rounding,
        // e.g. 12.345 becomes 12.34; a pack size of 0 or less becomes 1.
        _ = syncClient.SubmitCatalogAsync(
            trimmedName,
            referencePrice < decimal.Zero ? decimal.Zero : decimal.Round(referencePrice, 2),
            packSize <= 0 ? 1 : packSize,
            manufacturer ?? string.Empty,
            CancellationToken.None);
    }

    /// <summary>
    /// Finds the first product whose barcode (when one is given) or Russian name matches, ignoring
    /// case, otherwise creates a piece-based product with one sellable unit of factor 1.
    /// </summary>
    private Product FindOrCreateProductFromSupplierItem(string name, string barcode, string measurementName, Money salePrice, string manufacturer)
    {
        var existing = products.FirstOrDefault(product =>
            !string.IsNullOrWhiteSpace(barcode) && string.Equals(product.Barcode, barcode, StringComparison.OrdinalIgnoreCase)
            || string.Equals(product.NameRu, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            // An existing product gains or updates this measurement. An existing unit keeps its
            // factor, and a zero sale price (left blank) keeps its price; a new unit starts at
            // factor 1 and, with no price given, at the product's primary price.
            var unit = existing.Units.FirstOrDefault(x => string.Equals(x.DisplayNameRu, measurementName, StringComparison.OrdinalIgnoreCase));
            return AddOrUpdateProductMeasurement(existing, measurementName, salePrice.Amount > 0 ? salePrice : unit?.Price ?? Money.Somoni(PrimarySellPrice(existing)));
        }
        var productId = Guid.NewGuid();
        var created = new Product(
            productId,
            storeId,
            NextSupplierSku(),
            name,
            barcode,
            UnitKind.Piece,
            salePrice,
            manufacturer,
            [new ProductUnit(Guid.NewGuid(), productId, UnitKind.Piece, measurementName, decimal.One, true, salePrice)]);
        // A new product is appended to the existing list, while updates through
        // AddOrUpdateProductMeasurement replace the list with a new one.
        products.Add(created);
        return created;
    }

    /// <summary>
    /// Throws for a blank unit name. Units are normalized first and matched by display name
    /// ignoring case; the chosen unit is stored with the trimmed name, is always sellable, and
    /// takes the given price.
    /// </summary>
    private Product AddOrUpdateProductMeasurement(Product product, string measurementName, Money salePrice, decimal? factorToBase = null)
    {
        if (string.IsNullOrWhiteSpace(measurementName))
        {
            throw new InvalidOperationException("Введите название единицы.");
        }
        var units = NormalizeProductMeasurementSlots(product).Units.ToList();
        var index = units.FindIndex(x => string.Equals(x.DisplayNameRu, measurementName, StringComparison.OrdinalIgnoreCase));
        // With no factor given, a matched unit keeps its own and a new one starts at 1. A zero or
        // negative factor is stored as 1.
        var factor = factorToBase ?? (index >= 0 ? units[index].FactorToBase : decimal.One);
        factor = factor <= decimal.Zero ? decimal.One : factor;
        // The slot comes from ChooseMeasurementSlot using the unit list, the matched index, the
        // name and the final factor.
        var slot = ChooseMeasurementSlot(units, index, measurementName, factor);
        if (index >= 0)
        {
            units[index] = units[index] with { Unit = slot, DisplayNameRu = measurementName.Trim(), FactorToBase = factor, IsSellable = true, Price = salePrice };
        }
        else
        {
            units.Add(new ProductUnit(Guid.NewGuid(), product.Id, slot, measurementName.Trim(), factor, true, salePrice));
        }
        // The base price follows the first sellable unit in list order, which is not necessarily
        // the unit just changed.
        var updated = product with
        {
            BasePrice = units.FirstOrDefault(x => x.IsSellable)?.Price ?? salePrice,
            Units = units
        };
        // The shared products list is replaced rather than edited, so code holding the old list
        // keeps the old product.
        products = products.Select(x => x.Id == updated.Id ? updated : x).ToList();
        // When the changed product is the selected one, the selection and its active unit are
        // refreshed to the new record.
        if (selectedProduct?.Id == updated.Id)
        {
            selectedProduct = updated;
            selectedUnit = updated.Units.FirstOrDefault(x => x.IsSellable)?.Unit ?? updated.BaseUnit;
        }
        return updated;
    }
}
