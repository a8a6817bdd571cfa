/*
 * Posts a sale or refund that arrives from a phone into the store's sales journal, and lets the
 * user remove a configured camera. ProcessPhoneSaleAsync matches each incoming line to a catalogue
 * product and deducts stock FIFO from the shared lots list, or applies a return against an earlier
 * sale. It then checks out the posted lines as one transaction, records it with its movements and
 * an audit entry, and updates completedSales. The lots field is reassigned as each line is
 * deducted and is put back if anything throws, and the method reports Duplicate, Persisted or
 * Failed to the caller. RemoveSelectedCameraAsync asks for confirmation, stops polling and
 * republishes the remaining cameras to the dependent views.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage;
using LandeVio.Application.Suppliers;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sales;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow
{

    /// <summary>
    /// Never throws: every failure, including the deliberate throw when no line posts, is turned
    /// into PhoneSaleAck.Failed by the outer catch.
    /// </summary>
    private async Task<PhoneSaleAck> ProcessPhoneSaleAsync(PhoneSaleDto sale)
    {
        // Снимок остатков для отката.
        var originalLots = lots.ToList();
        try
        {
            // Idempotency check on the phone's sale Id, which later replaces the checkout's
            // generated Id, so a resent sale is acknowledged as Duplicate instead of being posted
            // twice.
            if (completedSales.Any(t => t.Id == sale.Id))
                return PhoneSaleAck.Duplicate;

            var now = DateTimeOffset.UtcNow;
            // An unset completion time (default DateTimeOffset) falls back to the moment of
            // processing.
            var paidDate = sale.CompletedAtUtc == default ? now : sale.CompletedAtUtc;
            var issues = new List<string>();
            var posted = new List<SaleLine>();
            var movements = new List<InventoryMovement>();
            var isReturnDoc = string.Equals(sale.PaymentMethod, "Refund", StringComparison.OrdinalIgnoreCase);
            // Loaded lazily, at most once per call, and only if some line is a return.
            List<SaleTransaction>? saleHistory = null;

            foreach (var dtoLine in sale.Lines ?? Array.Empty<PhoneSaleLineDto>())
            {
                var name = string.IsNullOrWhiteSpace(dtoLine.ProductName) ? "Товар с телефона" : dtoLine.ProductName.Trim();
                // Zero or negative quantities are dropped with a note rather than failing the
                // whole receipt.
                if (dtoLine.Quantity <= 0m)
                {
                    issues.Add($"«{name}»: некорректное количество, позиция пропущена");
                    continue;
                }

                // Match order is product Id, then the line's name against NameRu, then the same
                // name against Sku, both case-insensitive; an unmatched line keeps the DTO's own
                // Id and name.
                var product = products.FirstOrDefault(p => p.Id == dtoLine.ProductId)
                              ?? (string.IsNullOrWhiteSpace(dtoLine.ProductName)
                                  ? null
                                  : products.FirstOrDefault(p => string.Equals(p.NameRu, dtoLine.ProductName, StringComparison.OrdinalIgnoreCase))
                                    ?? products.FirstOrDefault(p => string.Equals(p.Sku, dtoLine.ProductName, StringComparison.OrdinalIgnoreCase)));

                var kind = product is not null ? ResolvePhoneSaleUnit(product, dtoLine) : UnitKind.Piece;
                // A positive QuantityBase from the phone wins; otherwise it is derived, e.g. 2
                // units with a unit-to-base factor of 12 give 24, and an unknown product uses
                // factor 1.
                var quantityBase = dtoLine.QuantityBase > 0m
                    ? dtoLine.QuantityBase
                    : dtoLine.Quantity * (product is null ? 1m : UnitFactorToBase(product, kind));

                // Возврат — не только документ Refund, но и построчный Kind=Return.
                var isReturnLine = isReturnDoc
                    || string.Equals(dtoLine.Kind, "Return", StringComparison.OrdinalIgnoreCase);

                var line = new SaleLine(
                    Guid.NewGuid(),
                    product?.Id ?? dtoLine.ProductId,
                    product?.NameRu ?? name,
                    kind,
                    dtoLine.Quantity,
                    quantityBase,
                    Money.Somoni(dtoLine.UnitPrice),
                    isReturnLine ? SaleLineKind.Return : SaleLineKind.Sale);

                if (isReturnLine)
                {
                    // Возврат должен ссылаться на исходную продажу, иначе позиция пропускается.
                    saleHistory ??= (await salesJournal.LoadSalesAsync(storeId, CancellationToken.None)).ToList();
                    // The original line is searched for by product Id and the returned quantity in
                    // the loaded sales history.
                    var source = FindRefundableSourceLine(saleHistory, line.ProductId, dtoLine.Quantity);
                    if (source is null)
                    {
                        issues.Add($"возврат «{line.ProductNameRu}» пропущен: исходная продажа не найдена");
                        continue;
                    }
                    line = line with { SourceSaleLineId = source.Id };

                    if (product is not null)
                    {
                        // A stock error still posts the return line, so the refund is recorded
                        // even when the lots are unchanged.
                        try { movements.AddRange(ApplyReturn(product, line)); }
                        catch (Exception ex) { issues.Add($"«{line.ProductNameRu}»: возврат записан, но остатки не изменены ({ex.Message})"); }
                    }

                    posted.Add(line);
                    continue;
                }

                // Sale lines are posted even when the product is unknown or the deduction fails,
                // so the receipt total matches what the phone charged; the problem only appears in
                // the issues note.
                if (product is null)
                {
                    issues.Add($"«{name}»: товар не найден в справочнике, остатки не изменены");
                    posted.Add(line);
                }
                else
                {
                    try
                    {
                        var deduction = inventoryService.DeductFifo(
                            product,
                            lots,
                            kind,
                            dtoLine.Quantity,
                            InventoryMovementReason.Sale,
                            saleId: null,
                            userId: currentUser.Id,
                            nowUtc: now);
                        // Replacing lots after each line lets later lines of the same receipt
                        // deduct from the already reduced stock.
                        lots = deduction.UpdatedLots.ToList();
                        movements.AddRange(deduction.Movements);
                        posted.Add(line);
                    }
                    catch (Exception ex)
                    {
                        issues.Add($"«{product.NameRu}»: остатки не списаны ({ex.Message})");
                        // Stock is left as it was for this line, but the line still counts toward
                        // the transaction.
                        posted.Add(line);
                    }
                }
            }

            if (posted.Count == 0)
            {
                // Ни одна позиция не прошла — транзакцию не записываем, чтобы не появилась
                // «продажа на 0,00».
                throw new LandeVioDomainException(issues.Count > 0
                    ? string.Join("; ", issues)
                    : "в чеке нет ни одной позиции");
            }

            // Line totals are summed from zero TJS, so for a mixed receipt the sign of each line's
            // Total decides how returns affect the subtotal.
            var subTotal = posted.Aggregate(Money.Zero("TJS"), (sum, line) => sum + line.Total);
            // The discount is rounded to two decimals and capped at the subtotal, e.g. 150.456
            // against a subtotal of 100 becomes 100; a zero or negative discount or subtotal means
            // no discount.
            Discount? discount = sale.Discount > 0m && subTotal.Amount > 0m
                ? new Discount(Math.Min(decimal.Round(sale.Discount, 2), subTotal.Amount), "Скидка с телефона", currentUser.Id)
                : null;
            // allowDebt: true lets the checkout accept a paid amount below the total.
            var rawTransaction = saleService.Checkout(
                storeId, currentUser.Id, sessionId, posted, discount,
                Money.Somoni(decimal.Round(sale.Paid, 2)), paidDate, allowDebt: true);
            // Movements were created before the transaction existed, so they are re-pointed at the
            // final Id here, which must happen before recording.
            var transaction = rawTransaction with { Id = sale.Id };
            movements = movements.Select(m => m with { ReferenceId = transaction.Id }).ToList();

            var audit = AddAudit(
                AuditAction.Posted, "SaleTransaction", transaction.Id,
                new { transaction.Total.Amount, Lines = transaction.Lines.Count, Source = "phone", sale.PaymentMethod });
            // The transaction, its movements and the audit entry go to the journal in one call;
            // completedSales is updated only after that call returns.
            await salesJournal.RecordSaleAsync(transaction, movements, new[] { audit }, CancellationToken.None);
            completedSales.Add(transaction);

            // Сбой записи долга не откатывает уже записанную продажу.
            if (sale.PaymentMethod?.StartsWith("Debt:", StringComparison.OrdinalIgnoreCase) == true)
            {
                try { await RecordPhoneDebtAsync(sale, transaction); }
                catch (Exception ex) { issues.Add($"долг НЕ записан ({ex.Message}) — оформите его вручную"); }
            }

            // Возвращённые позиции возвращаются в торговый зал.
            var returnedLines = transaction.Lines
                .Where(line => line.Kind == SaleLineKind.Return && line.ProductId != Guid.Empty)
                .ToList();
            if (returnedLines.Count > 0)
            {
                // The in-memory history is replaced with the journal's copy so later refunds see
                // the newly recorded return lines.
                var reloadedSales = (await salesJournal.LoadSalesAsync(storeId, CancellationToken.None)).ToList();
                completedSales.Clear();
                completedSales.AddRange(reloadedSales);
                await EnsureReturnedStockOnSalesFloorAsync(returnedLines);
            }
            // The UI refresh happens only after every write above, and any leftover issues are
            // shown as a warning alongside the success message.
            RefreshAll(ScanBox?.Text);
            PlaySuccessAnimation(isReturnDoc ? "Возврат с телефона" : "Продажа с телефона");
            var tail = issues.Count > 0 ? $" Внимание: {string.Join("; ", issues)}." : string.Empty;
            ShowAction($"Продажа с телефона: {transaction.Lines.Count} поз. · {transaction.Total.Amount:0.##} TJS.{tail}");
            return PhoneSaleAck.Persisted;
        }
        catch (Exception ex)
        {
            // Restores the stock snapshot taken at the start, undoing FIFO deductions made earlier
            // in this call.
            lots = originalLots;
            ShowAction($"Продажа с телефона не сохранена: {ex.Message}");
            return PhoneSaleAck.Failed;
        }
    }

    /// <summary>
    /// As an async void handler, any exception not caught here would escape with no caller to
    /// observe it, so the whole body sits inside the try.
    /// </summary>
    private async void RemoveSelectedCameraAsync()
    {
        try
        {
            var camera = SelectedCamera();
            if (camera is null)
            {
                ShowAction("Выберите камеру для удаления.");
                return;
            }
            // A ContentDialog in WinUI needs a XamlRoot to be shown, taken here from the window's
            // content.
            var dialog = new ContentDialog
            {
                Title = "Удалить камеру?",
                Content = camera.Name,
                PrimaryButtonText = "Удалить",
                CloseButtonText = "Отмена",
                XamlRoot = Content.XamlRoot
            };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                return;
            // Polling is stopped before the camera is removed from the list that the pollers are
            // built from.
            StopCameraPollers();
            // The store returns the updated camera list, which replaces the field before every
            // publish and refresh call that follows.
            cameras = CameraStore.Remove(camera.Id);
            RefreshCameraList();
            PublishRelayCameras();
            PublishAnalyticsCamera();
            PublishFaceTrackingCamera();
            UpdateVisitorsTodayLine();
            UpdateFaceAttendanceUi();
            ShowAction("Камера удалена.");
        }
        catch (Exception ex)
        {
            ShowAction($"Не удалось удалить камеру: {ex.Message}");
        }
    }

}
