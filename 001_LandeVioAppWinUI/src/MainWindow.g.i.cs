#pragma warning disable 108 // new keyword hiding
#pragma warning disable 114 // new keyword hiding
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace LandeVio.App.WinUI
{
    public sealed partial class MainWindow : global::Microsoft.UI.Xaml.Window
    {

        private async void DeleteCustomerButton_Click(object sender, global::Microsoft.UI.Xaml.RoutedEventArgs e)
        {
            if ((sender as global::Microsoft.UI.Xaml.FrameworkElement)?.Tag is not global::LandeVio.Domain.Customers.Customer customer)
            {
                return;
            }

            try
            {
                await operationalStore.DeleteCustomerAsync(customer.Id);
                await LoadCustomersAsync();
                ShowAction($"Клиент «{customer.Name}» удалён.");
            }
            catch (Exception ex)
            {
                ShowAction("Не удалось удалить клиента: " + ex.Message);
            }
        }

        private async void MigrateInventoryBrandButton_Click(object sender, RoutedEventArgs e)
        {
            if (!RequireDirectInventoryEdit())
            {
                return;
            }

            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary
            };
            picker.FileTypeFilter.Add(".xlsx");
            picker.FileTypeFilter.Add(".xls");
            picker.FileTypeFilter.Add(".csv");
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            var file = await picker.PickSingleFileAsync();
            if (file is null)
            {
                ShowAction("Импорт отменен.");
                return;
            }

            try
            {
                await using var stream = await file.OpenStreamForReadAsync();
                var parsed = await inventoryImportService.ParseInventoryImportAsync(stream, file.Name, products, suppliers);
                if (parsed.DetectedMap.RequiresMapping)
                {
                    var mapping = await ChooseImportColumnsAsync(parsed);
                    if (mapping is null)
                    {
                        ShowAction("Импорт отменен.");
                        return;
                    }

                    parsed = inventoryImportService.ParseWorkbook(parsed.Workbook, mapping, products, suppliers);
                }

                if (parsed.Rows.Count == 0)
                {
                    ShowAction("Импорт не выполнен: не найдено строк с товарами.");
                    return;
                }

                var reviewed = await ReviewImportBeforeCommitAsync(parsed.Rows, parsed.Warnings, null, false);
                if (reviewed is null || reviewed.Rows.Count == 0)
                {
                    ShowAction("Импорт отменен.");
                    return;
                }

                var result = await ApplyFlexibleRowsAsync(reviewed.Rows, reviewed.MoveToSalesFloor, file.Name);
                PlaySuccessAnimation("Excel импортирован");
                RefreshAll();
                ShowAction($"Импорт завершен: товаров {result.ProductsTouched} (новых {result.CreatedProducts}, обновлено {result.UpdatedProducts}), партий {result.LotsAdded}, поставщиков {result.SuppliersTouched}. Пропущено строк: {result.SkippedRows}.");
            }
            catch (Exception ex)
            {
                ShowAction("Импорт не выполнен: " + ex.Message);
            }
        }

        private static async Task<int> Pack90PercentInPlaceAsync(byte[] jpeg, byte[] grayFrame, global::LandeVio.Application.Analytics.VisitorCounter counter)
        {
            try
            {
                using var memory = new InMemoryRandomAccessStream();
                using (var writer = new DataWriter(memory))
                {
                    writer.WriteBytes(jpeg);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    writer.DetachStream();
                }

                memory.Seek(0);
                var decoder = await BitmapDecoder.CreateAsync(memory);
                var transform = new BitmapTransform
                {
                    ScaledWidth = 160,
                    ScaledHeight = 120,
                    InterpolationMode = BitmapInterpolationMode.Fant
                };
                var provider = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Ignore,
                    transform,
                    ExifOrientationMode.IgnoreExifOrientation,
                    ColorManagementMode.DoNotColorManage);
                var pixels = provider.DetachPixelData();
                if (pixels.Length < grayFrame.Length * 4)
                {
                    return 0;
                }

                for (int i = 0, p = 0; i < grayFrame.Length; i++, p += 4)
                {
                    grayFrame[i] = (byte)((29 * pixels[p] + 150 * pixels[p + 1] + 77 * pixels[p + 2]) >> 8);
                }

                return counter.Feed(grayFrame, AnalyticsFrameWidth, AnalyticsFrameHeight);
            }
            catch
            {
                return 0;
            }
        }

        private static async Task<bool> DecodeJpegToGrayAsync(byte[] jpeg, byte[] grayFrame)
        {
            try
            {
                using var memory = new InMemoryRandomAccessStream();
                using (var writer = new DataWriter(memory))
                {
                    writer.WriteBytes(jpeg);
                    await writer.StoreAsync();
                    await writer.FlushAsync();
                    writer.DetachStream();
                }

                memory.Seek(0);
                var decoder = await BitmapDecoder.CreateAsync(memory);
                var transform = new BitmapTransform
                {
                    ScaledWidth = 640,
                    ScaledHeight = 480,
                    InterpolationMode = BitmapInterpolationMode.Fant
                };
                var provider = await decoder.GetPixelDataAsync(
                    BitmapPixelFormat.Bgra8,
                    BitmapAlphaMode.Ignore,
                    transform,
                    ExifOrientationMode.IgnoreExifOrientation,
                    ColorManagementMode.DoNotColorManage);
                var pixels = provider.DetachPixelData();
                if (pixels.Length < grayFrame.Length * 4)
                {
                    return false;
                }

                for (int i = 0, p = 0; i < grayFrame.Length; i++, p += 4)
                {
                    grayFrame[i] = (byte)((29 * pixels[p] + 150 * pixels[p + 1] + 77 * pixels[p + 2]) >> 8);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
