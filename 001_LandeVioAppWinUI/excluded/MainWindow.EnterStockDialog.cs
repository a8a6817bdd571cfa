using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using LandeVio.Application;
using LandeVio.Application.Chat;
using LandeVio.Application.Finance;
using LandeVio.Application.Importing;
using LandeVio.Application.Security;
using LandeVio.Application.Sync;
using LandeVio.Domain;
using LandeVio.Domain.Finance;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Sync;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using Windows.UI;

namespace LandeVio.App.WinUI
{
    public sealed partial class MainWindow
    {
        /// <summary>
        /// Entry dialog for stock input. Both buttons stay disabled until the lookup registry
        /// loads; loading then either enables them or resumes an uncommitted review.
        /// </summary>
        private async Task ShowEnterStockDialogAsync()
        {
            var setup = new StackPanel { Spacing = 12 };
            setup.Children.Add(new TextBlock
            {
                Text = "Сначала загрузите товары: вручную или таблицей (заголовки наподобие «Цена закупки», «Цена продажи», «Код товара», «Фото»).",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Res("LandeVioMutedTextBrush"),
                FontSize = 12,
            });

            var actions = new StackPanel { Spacing = 8 };
            actions.HorizontalAlignment = HorizontalAlignment.Center;
            var manualButton = new Button { Width = 360, Height = 42, IsEnabled = false };
            manualButton.Content = "Вручную";
            actions.Children.Add(manualButton);
            var importButton = new Button { Width = 360, Height = 42, IsEnabled = false };
            importButton.Content = "Через таблицу";
            actions.Children.Add(importButton);
            var loadingText = new TextBlock { Foreground = Res("LandeVioMutedTextBrush"), FontSize = 12 };
            loadingText.Text = "Загрузка цветов и размеров…";
            setup.Children.Add(loadingText);
            setup.Children.Add(actions);

            var dialog = new ContentDialog
            {
                Title = "Внести остатки",
                Content = setup,
                CloseButtonText = "Закрыть",
                XamlRoot = RootElement.XamlRoot,
                RequestedTheme = ElementTheme.Light,
            };

            // Colour and size lists start loading now and are awaited only when a sub-dialog
            // opens, so the fetch overlaps the user's choice.
            var shadesTask = LocalOrCentralReferenceItemsAsync(ClothingReferenceKind.Color);
            var dimensionsTask = LocalOrCentralReferenceItemsAsync(ClothingReferenceKind.Dimension);
            // Rule errors are swallowed so a duplicate or early create does not abort the wizard;
            // the local list still holds the new item.
            async Task createShadeAsync(string code, string name, CancellationToken token)
            {
                try
                {
                    await syncClient.CreateReferenceItemAsync(new SaveReferenceItemRequest(ClothingReferenceKind.Color, code.Trim(), name.Trim(), true), token);
                }
                catch (ApiRuleException)
                {
                    // Create may be called immediately before the local draft is checkpointed or synced.
                }
            }

            async Task createDimensionAsync(string code, string name, CancellationToken token)
            {
                try
                {
                    await syncClient.CreateReferenceItemAsync(new SaveReferenceItemRequest(ClothingReferenceKind.Dimension, code.Trim(), name.Trim(), true), token);
                }
                catch (ApiRuleException)
                {
                }
            }

            Task<IReadOnlyList<ClothingReferenceItemDto>> loadShades(CancellationToken token) => LocalOrCentralReferenceItemsAsync(ClothingReferenceKind.Color);
            Task<IReadOnlyList<ClothingReferenceItemDto>> loadDimensions(CancellationToken token) => LocalOrCentralReferenceItemsAsync(ClothingReferenceKind.Dimension);

            // Saves each review row as a local import draft. A photo is attached only if its path
            // lies inside the imports directory and the file exists.
            async Task saveDraft(IReadOnlyList<ImportReviewRow> reviewRows, CancellationToken token)
            {
                foreach (var row in reviewRows)
                {
                    var photo = LocalProductSelection?.PhotoFilePathsByKey is { } paths &&
                        paths.TryGetValue(ReviewRowKey(row), out var path) && IpcTransport.IsPathInsideDirectory(path, LocalImportsDirectory()) &&
                        File.Exists(path) ? path : null;
                    _ = await localStore.AddImportDraftAsync(row, LocalAttentionCategory, photo, CancellationToken.None);
                }
            }

            Task storePageAsync(MerchandisePlanningSelection page, CancellationToken token)
            {
                LocalProductSelection = page;
                return Task.CompletedTask;
            }
            Task<MerchandisePlanningSelection?> loadPageAsync(CancellationToken token) => Task.FromResult(LocalProductSelection);

            manualButton.Click += async (s, _) =>
            {
                if (LocalImportProvider is null)
                {
                    ShowAction("Автозаполнение для ручного ввода ещё загружается.");
                    return;
                }
                dialog.Hide();
                try
                {
                    var result = await ShowMerchandiseInventoryDialogAsync(audit: LocalImportProvider.CreateAudit(), isWizardStep: true, appearances: LocalImportProvider.GetAppearances(), defaultAttributionOverride: LocalImportProvider.CreateAutoAttribution(), shades: await shadesTask, dimensions: await dimensionsTask, createShadeAsync: createShadeAsync, createDimensionAsync: createDimensionAsync, loadShadesAsync: loadShades, loadDimensionsAsync: loadDimensions, saveDraftAsync: saveDraft, initialPage: LocalProductSelection, storeProductsPageAsync: storePageAsync, loadProductsPageAsync: loadPageAsync, captureVisionFrameAsync: CaptureAbsoluteLeftClothingFrameAsync);
                    if (result is not null)
                    {
                        LocalProductSelection = result;
                        await CommitMerchandiseSelectionAsync(result);
                        await ShowEnterStockDialogAsync();
                    }
                }
                catch (Exception ex)
                {
                    ShowAction("Не удалось завершить ввод: " + ex.Message); ExpandDebugWhenVisible(ex);
                }
            }; _ = loadingText.DispatcherQueue.TryEnqueue(async () =>
            {
                try
                {
                    LocalImportProvider = await LocalLookupRegistry.LoadAsync(localStore, CurrentStockByBarcode(), CancellationToken.None); manualButton.IsEnabled = true; importButton.IsEnabled = true; loadingText.Visibility = Visibility.Collapsed;
                    // An imported review left uncommitted is reopened directly instead of waiting
                    // for a button press.
                    if (LocalImportedReviewRows is not null && !LocalProductSelectionCommitted)
                    {
                        dialog.Hide();
                        try
                        {
                            var resumed = await ShowMerchandiseInventoryDialogAsync(LocalImportedReviewRows, audit: LocalImportProvider.CreateAudit(), isWizardStep: true, appearances: LocalImportProvider.GetAppearances(), defaultAttributionOverride: LocalImportProvider.CreateAutoAttribution(), shades: await shadesTask, dimensions: await dimensionsTask, createShadeAsync: createShadeAsync, createDimensionAsync: createDimensionAsync, loadShadesAsync: loadShades, loadDimensionsAsync: loadDimensions, saveDraftAsync: saveDraft, initialPage: LocalProductSelection, storeProductsPageAsync: storePageAsync, loadProductsPageAsync: loadPageAsync, captureVisionFrameAsync: CaptureAbsoluteLeftClothingFrameAsync);
                            if (resumed is not null) { LocalProductSelection = resumed; await CommitMerchandiseSelectionAsync(resumed); }
                        }
                        catch (Exception ex)
                        {
                            ShowAction("Не удалось продолжить проверку: " + ex.Message); ExpandDebugWhenVisible(ex);
                        }
                        return;
                    }
                }
                catch (Exception ex)
                {
                    ShowAction("Не удалось подготовить автозаполнение: " + ex.Message); ExpandDebugWhenVisible(ex);
                } loadingText.Text = "Автозаполнение недоступно; ручной ввод остаётся доступным.";
            });

            importButton.Click += async (_, _) =>
            {
                dialog.Hide();
                if (LocalImportProvider is null) { ShowAction("Автозаполнение ещё загружается."); return; }
                ExcelMerchandiseImportResult imported;
                try
                {
                    imported = await ShowMerchandiseExcelImportDialogAsync();
                }
                catch (Exception ex)
                {
                    ShowAction("Не удалось прочитать товарную таблицу: " + ex.Message);
                    ExpandDebugWhenVisible(ex);
                    return;
                }

                // Groups unmatched spreadsheet photos by row source, defaulting to "Таблица",
                // case-insensitive. Each photo is labelled by barcode, or by name when the barcode
                // is blank.
                var photosBySource = LocalExcelUnresolvedPhotos
                    .Where(pair => File.Exists(pair.Value) && IpcTransport.IsPathInsideDirectory(pair.Value, LocalImportsDirectory()))
                    .GroupBy(pair => (imported.Rows[pair.Key].Source ?? "Таблица").Trim(), StringComparer.OrdinalIgnoreCase)
                    .Select(group => new MerchandisePhotoSource(group.Key, group.Select(pair => string.IsNullOrWhiteSpace(imported.Rows[pair.Key].Barcode) ? imported.Rows[pair.Key].Name : imported.Rows[pair.Key].Barcode!).ToArray(), snapshot: group.Key))
                    .ToList();
                // Keeps only indices that fall within the imported rows.
                var unresolved = LocalExcelUnresolvedPhotos.Keys.Where(index => index >= 0 && index < imported.Rows.Count).Select(index => imported.Rows[index]).ToList();

                try
                {
                    MerchandiseSaveDraftAsync saveImportDraft = async (rows, token) =>
                    {
                        foreach (var row in rows)
                        {
                            // IndexOf uses the row's equality; if a row is not found, the index is
                            // -1 and no photo is attached.
                            var index = imported.Rows.IndexOf(row);
                            var photo = LocalExcelUnresolvedPhotos.TryGetValue(index, out var path) && File.Exists(path) && IpcTransport.IsPathInsideDirectory(path, LocalImportsDirectory()) ? path : null;
                            _ = await localStore.AddImportDraftAsync(row, LocalAttentionCategory, photo, CancellationToken.None);
                        }
                    };
                    MerchandiseStoreProductsPageAsync storePage = (page, token) =>
                    {
                        LocalProductSelection = page;
                        return Task.CompletedTask;
                    };
                    MerchandiseLoadProductsPageAsync loadPage = token => Task.FromResult(LocalProductSelection);
                    var result = await ShowMerchandiseInventoryDialogAsync(initialRows: unresolved, initialPhotosBySource: photosBySource, audit: imported.Audit, isWizardStep: true, appearances: LocalImportProvider.GetAppearances(), defaultAttributionOverride: LocalImportProvider.CreateAutoAttribution(), shades: await shadesTask, dimensions: await dimensionsTask, createShadeAsync: createShadeAsync, createDimensionAsync: createDimensionAsync, loadShadesAsync: loadShades, loadDimensionsAsync: loadDimensions, saveDraftAsync: saveImportDraft, initialPage: LocalProductSelection, storeProductsPageAsync: storePage, loadProductsPageAsync: loadPage, captureVisionFrameAsync: CaptureAbsoluteLeftClothingFrameAsync);
                    if (result is null)
                    {
                        // A cancelled review returns to the entry dialog so the user can choose
                        // again.
                        await ShowEnterStockDialogAsync();
                        return;
                    }
                    LocalProductSelection = result;
                    await CommitMerchandiseSelectionAsync(result);
                    await ShowEnterStockDialogAsync();
                    try
                    {
                        // Photos are attached after commit because matching needs the committed
                        // products; a failure here leaves the saved items intact.
                        await AttachEnterStockPhotosAsync(result.Confirmed, result.PlannedRows);
                    }
                    catch (Exception ex)
                    {
                        ShowAction("Позиции сохранены, но фотографии пока не привязались: " + ex.Message);
                        ExpandDebugWhenVisible(ex);
                    }
                }
                catch (Exception ex)
                {
                    ShowAction("Не удалось перейти к проверке: " + ex.Message);
                    ExpandDebugWhenVisible(ex);
                }
            };
            await dialog.ShowAsync();
        }
    }
}
