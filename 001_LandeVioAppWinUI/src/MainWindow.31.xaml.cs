using Microsoft.Data.Sqlite;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using LandeVio.Application.Erp;
using LandeVio.Application.FaceRecognition;
using LandeVio.Application.Sessions;
using LandeVio.Application.Suppliers;
using LandeVio.Application;
using LandeVio.Domain;
using LandeVio.Domain.Inventory;
using LandeVio.Domain.Network;
using LandeVio.Domain.Security;
using LandeVio.Infrastructure.Http;
using LandeVio.Infrastructure.Sqlite;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.ApplicationModel.DataTransfer;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using QRCoder;
using WinRT.Interop;

namespace LandeVio.App.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>Выбор существующего поставщика из маркетплейса (предзаполняет карточку).</summary>
    private async Task<MarketplaceSupplierDto?> PickMarketplaceSupplierAsync()
    {
        var search = new TextBox { PlaceholderText = "Поиск в маркетплейсе…" };
        var countries = await syncClient.GetSupplierCountriesAsync(
            new SupplierCountriesQuery(),
            CancellationToken.None);
        var countryBox = new ComboBox
        {
            Header = "Страна",
            PlaceholderText = "Любая",
            ItemsSource = countries,
            DisplayMemberPath = nameof(LandeVio.Application.Suppliers.SupplierCountryDto.Country),
            SelectedValuePath = nameof(LandeVio.Application.Suppliers.SupplierCountryDto.Country),
            MinWidth = 240
        };
        var cityBox = new TextBox
        {
            Header = "Город поставщика",
            PlaceholderText = "Любой город"
        };
        var results = new StackPanel { Spacing = 8 };
        var scroller = new ScrollViewer
        {
            Height = 380,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = results
        };

        MarketplaceSupplierDto? picked = null;
        // The dialog is declared before RunSearchAsync so card click handlers can close it. Cards
        // are only clicked after it is assigned.
        ContentDialog? dialog = null;

        async Task RunSearchAsync()
        {
            results.Children.Clear();
            results.Children.Add(new TextBlock
            {
                Text = "Идёт поиск…",
                Foreground = ThemeResource("TextMutedBrush")
            });

            // An empty country selection sends null, which matches the "Любая" placeholder. Search
            // and city text are sent as typed.
            var found = await syncClient.SearchSuppliersAsync(
                new SupplierSearchQuery(
                    Search: search.Text,
                    City: cityBox.Text,
                    Country: countryBox.SelectedValue as string),
                CancellationToken.None);

            // Each search replaces the whole list, including the "searching" placeholder.
            results.Children.Clear();
            if (found.Count == 0)
            {
                results.Children.Add(new TextBlock
                {
                    Text = "Ничего не найдено. Измените фильтры или создайте нового поставщика вручную.",
                    TextWrapping = TextWrapping.WrapWholeWords,
                    Foreground = ThemeResource("TextMutedBrush")
                });
                return;
            }

            foreach (var item in found)
            {
                var current = item;
                var cardButton = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(12),
                    Content = new StackPanel
                    {
                        Spacing = 5,
                        Children =
                        {
                            new TextBlock { Text = item.Name, FontSize = 18, FontWeight = Microsoft.UI.Text.FontWeights.Bold },
                            BuildCountingInfo(item),
                            new TextBlock { Text = $"{item.Address}, {item.City}, {item.Country}" },
                            new TextBlock { Text = $"Тел: {item.Phone}  ·  {item.ActiveOffersCount} товаров", Foreground = ThemeResource("TextMutedBrush") },
                            new TextBlock
                            {
                                Text = item.LeadTimeShortDisplay + "  ·  " + item.PaymentTermsShortDisplay,
                                Foreground = ThemeResource("TextMutedBrush")
                            },
                            new TextBlock
                            {
                                Text = item.MinOrderTotalDisplay,
                                Foreground = ThemeResource("TextMutedBrush")
                            },
                            new TextBlock
                            {
                                Text = item.DeliveryScopeDisplay,
                                Foreground = ThemeResource("TextMutedBrush"),
                                Visibility = string.IsNullOrWhiteSpace(item.DeliveryScopeDisplay) ? Visibility.Collapsed : Visibility.Visible
                            }
                        }
                    }
                };
                cardButton.Click += (_, _) =>
                {
                    // picked is set before Hide, so it is ready when ShowAsync returns.
                    picked = current;
                    dialog?.Hide();
                };
                results.Children.Add(cardButton);
            }
        }

        var filters = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = "Найдите поставщика в маркетплейсе: одно нажатие заполнит карточку. У одного поставщика можно разместить много товаров — ваш магазин увидит их в разделе «Поиск поставщиков».",
                    TextWrapping = TextWrapping.WrapWholeWords,
                    Foreground = ThemeResource("TextSecondaryBrush")
                },
                search,
                new StackPanel
                {
                    Spacing = 8,
                    Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                    Children =
                    {
                        countryBox,
                        new Button
                        {
                            Content = "Найти",
                            VerticalAlignment = VerticalAlignment.Bottom,
                            Command = new AsyncCommand(RunSearchAsync)
                        }
                    }
                },
                cityBox,
                scroller
            }
        };

        dialog = new ContentDialog
        {
            Title = "Выбрать поставщика из маркетплейса",
            Content = filters,
            CloseButtonText = "Отмена",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = Content.XamlRoot,
            RequestedTheme = ActualTheme
        };

        // The first search runs with empty filters before the dialog is shown, so results are
        // already listed when it opens.
        await RunSearchAsync();
        await dialog.ShowAsync();
        // The result is null when the dialog is closed with Cancel and no card was clicked.
        return picked;
    }

}
