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
    /// <summary>
    /// Each entry pairs a fixed offer with a quantity that can be changed.
    /// </summary>
    private sealed class MarketplaceOfferEntry
    {
        public MarketplaceOfferDto Offer { get; }
        public decimal Quantity { get; set; }

        public MarketplaceOfferEntry(MarketplaceOfferDto offer, decimal quantity)
        {
            Offer = offer;
            Quantity = quantity;
        }
    }

    private async void CreateStore_Click(object sender, RoutedEventArgs e)
    {
        // Roles other than Franchisee always pass. A franchisee needs the StoreNetwork permission.
        var authority = currentUser.NetworkRole != NetworkRole.Franchisee
            || AccessPolicies.HasPermission(currentUser, CapabilityPermissions.StoreNetwork);
        if (!authority)
        {
            // On the denied path the method always returns, so the create dialog never opens.
            EnsureBranchAuthority(currentUser, "Создание магазинов и складов");
            return;
        }

        var nameBox = new TextBox { PlaceholderText = "Название (например, Магазин №2 ориентир)", MinWidth = 320 };
        var typeCombo = new ComboBox
        {
            Header = "Тип",
            Items =
            {
                new ComboBoxItem { Content = "Магазин", Tag = "store" },
                new ComboBoxItem { Content = "Склад", Tag = "warehouse" }
            },
            SelectedIndex = 0
        };
        var errorText = new TextBlock
        {
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["DangerPrimaryBrush"],
            Visibility = Visibility.Collapsed
        };

        var panel = new StackPanel { Spacing = 10, Children = { nameBox, typeCombo, errorText } };
        var dialog = CreateMagicDialog(
            currentUser.NetworkRole == NetworkRole.Franchisee ? "Новый магазин или склад франчайзи" : "Создать магазин или склад",
            panel,
            p: "Создать",
            s: "Отмена");

        dialog.PrimaryButtonClick += async (s, args) =>
        {
            var name = nameBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(name))
            {
                errorText.Text = "Укажите название.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // If nothing is selected, the value falls back to "store". The raw tag is sent along
            // with the mapped kind.
            var typeTag = (typeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "store";
            var kind = typeTag == "warehouse" ? StoreNodeKind.Warehouse : StoreNodeKind.Store;

            // The deferral keeps the dialog waiting until the server call ends. Because of this,
            // args.Cancel set in the catch blocks still keeps the dialog open.
            var deferral = args.GetDeferral();
            // Disabling Create during the call stops a second request from a double click.
            dialog.IsPrimaryButtonEnabled = false;
            errorText.Visibility = Visibility.Collapsed;
            try
            {
                var created = await syncClient.CreateStoreAsync(
                    new CreateStoreRequest(null, null, name, kind, typeTag),
                    CancellationToken.None);
                PlaySuccessAnimation(typeTag == "warehouse" ? "Склад создан" : "Магазин создан");
                ShowAction($"Создано: {created.Name}. Обновляю сеть…");
            }
            catch (ApiRuleException ex)
            {
                errorText.Text = ex.Message;
                errorText.Visibility = Visibility.Visible;
                // Setting Cancel keeps the dialog open with the typed name so the user can correct
                // it and retry.
                args.Cancel = true;
            }
            catch (Exception ex)
            {
                errorText.Text = $"Не удалось создать: {ex.Message}";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                // Create is re-enabled in finally so a retry works after either kind of failure.
                dialog.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();
    }

    private async void CreateTeamUser_Click(object sender, RoutedEventArgs e)
    {
        // The default target is the current store. Only company admins are asked to choose
        // another.
        var targetStoreId = storeId;
        if (IsCompanyAdmin())
        {
            var choices = await syncClient.ListNetworkStoreChoicesAsync(CancellationToken.None);
            if (choices.Count == 0)
            {
                ShowAction("Нет доступных магазинов или складов для регистрации сотрудника.");
                return;
            }

            var storeBox = new ComboBox
            {
                Header = "Магазин или склад",
                ItemsSource = choices,
                DisplayMemberPath = "Caption",
                SelectedValuePath = "StoreId",
                SelectedValue = storeId,
                MinWidth = 320
            };
            var picker = new ContentDialog
            {
                Title = "Выберите точку",
                Content = storeBox,
                PrimaryButtonText = "Продолжить",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot,
                RequestedTheme = ActualTheme
            };

            if (await picker.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            // SelectedValue can be null if the current storeId is not among the choices and the
            // user picked nothing.
            if (storeBox.SelectedValue is not Guid selected)
            {
                ShowAction("Выберите магазин или склад.");
                return;
            }

            targetStoreId = selected;
        }

        var loginBox = new TextBox { Header = "Логин", PlaceholderText = "login" };
        var passwordBox = new TextBox { Header = "Пароль" };
        var roleCombo = new ComboBox
        {
            Header = "Роль",
            Items =
            {
                new ComboBoxItem { Content = "Бариста", Tag = UserRole.Barista },
                new ComboBoxItem { Content = "Менеджер", Tag = UserRole.Manager },
                new ComboBoxItem { Content = "Уборщик", Tag = UserRole.Cleaner },
                new ComboBoxItem { Content = "Повар", Tag = UserRole.Cook },
                new ComboBoxItem { Content = "Повар-барменшик", Tag = UserRole.CookBarista },
                new ComboBoxItem { Content = "Официант", Tag = UserRole.Waiter },
                new ComboBoxItem { Content = "Сторож", Tag = UserRole.Guard },
                new ComboBoxItem { Content = "Уборщик-сторож", Tag = UserRole.CleanerGuard },
                new ComboBoxItem { Content = "Маркетолог", Tag = UserRole.Marketer },
                new ComboBoxItem { Content = "Водитель", Tag = UserRole.Driver },
                new ComboBoxItem { Content = "Финансист", Tag = UserRole.Financier },
                new ComboBoxItem { Content = "Бухгалтер", Tag = UserRole.Accountant },
                new ComboBoxItem { Content = "Фуллтайм", Tag = UserRole.FullTimeStaff },
                new ComboBoxItem { Content = "Промоутер", Tag = UserRole.Promoter }
            },
            SelectedIndex = 0
        };
        var displayBox = new TextBox { Header = "Отображаемое имя (необязательно)", PlaceholderText = "Иван Иванов" };
        var errorText = new TextBlock { Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["DangerPrimaryBrush"], Visibility = Visibility.Collapsed };

        var stack = new StackPanel { Spacing = 10, Children = { loginBox, passwordBox, roleCombo, displayBox, errorText } };
        var dialog = CreateMagicDialog("Регистрация сотрудника", stack, p: "Создать", s: "Отмена");

        UserManagementDto? created = null;
        string? createdPassword = null;

        dialog.PrimaryButtonClick += async (s, args) =>
        {
            var login = loginBox.Text?.Trim() ?? string.Empty;
            // The password is trimmed, so leading and trailing spaces are never part of it.
            var password = passwordBox.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
            {
                errorText.Text = "Логин и пароль обязательны.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // The fallback is Barista, which matches SelectedIndex = 0.
            var role = (roleCombo.SelectedItem as ComboBoxItem)?.Tag as UserRole? ?? UserRole.Barista;
            // An empty display name falls back to the login. For example, login "ivan" gives
            // display name "ivan".
            var displayName = string.IsNullOrWhiteSpace(displayBox.Text) ? login : displayBox.Text.Trim();

            var deferral = args.GetDeferral();
            dialog.IsPrimaryButtonEnabled = false;
            errorText.Visibility = Visibility.Collapsed;
            try
            {
                var dto = await syncClient.CreateEmployeeAsync(
                    new CreateStoreUserRequest(targetStoreId, login, displayName, password, role),
                    CancellationToken.None);
                created = dto;
                createdPassword = password;
            }
            catch (ApiRuleException ex)
            {
                errorText.Text = ex.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            catch (Exception ex)
            {
                errorText.Text = $"Не удалось создать сотрудника: {ex.Message}";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                dialog.IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();
    }

    private async void EnrollFaceData_Click(object sender, RoutedEventArgs e)
    {
        // Only active accounts of the current store are listed, and the signed-in user is left
        // out. The list is sorted by Username, although the box shows DisplayName.
        var employees = (await _accessRepository.ListUsersAsync(CancellationToken.None))
            .Where(u => u.StoreId == storeId && u.IsActive)
            .Where(u => u.Id != currentUser.Id)
            .OrderBy(u => u.Username)
            .ToList();
        // With no one to pick, the dialog never opens.
        if (employees.Count == 0)
        {
            ShowAction("Нет активных сотрудников этого магазина для записи лица.");
            return;
        }

        var employeeBox = new ComboBox
        {
            Header = "Сотрудник",
            ItemsSource = employees,
            DisplayMemberPath = nameof(UserAccount.DisplayName),
            SelectedValuePath = nameof(UserAccount.Id),
            SelectedIndex = 0,
            MinWidth = 320
        };
        // This is a one-time snapshot of stored templates taken when the dialog opens. After that
        // it is kept current only through the local edits on enrollment and deletion.
        var enrolledNow = (await FaceStore.ListFaceTemplatesAsync(CancellationToken.None)).ToList();
        var enrollmentState = new TextBlock { Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextMutedBrush"] };

        // The target is 10 samples. The same literal appears in UpdateProgress and OnCompleted, so
        // all three must change together.
        var progressBar = new ProgressBar { Minimum = 0, Maximum = 10, Value = 0 };
        var progressText = new TextBlock { Text = "0/10" };
        var guidance = new TextBlock
        {
            Text = "Нажмите кнопку, затем смотрите в камеру." +
                   (_faceRecognition.Status.Available ? string.Empty : "\nМодели распознавания не найдены — данные сохранятся, вход по лицу заработает после переустановки без антивируса."),
            TextWrapping = TextWrapping.WrapWholeWords,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"]
        };

        var content = new StackPanel
        {
            Spacing = 12,
            Children = { employeeBox, enrollmentState, new TextBlock { Text = "Записано образцов:", Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"] }, progressText, progressBar, guidance }
        };

        var dialog = CreateMagicDialog(
            "Записать лицо",
            content,
            p: "Записать",
            s: "Удалить запись",
            c: "Закрыть");

        void RefreshState()
        {
            // With no selection, Delete is disabled so there is nothing to remove.
            if (employeeBox.SelectedIndex < 0)
            {
                enrollmentState.Text = string.Empty;
                dialog.IsSecondaryButtonEnabled = false;
                return;
            }

            // The index is used directly because the box's ItemsSource is this same list in the
            // same order.
            var selected = employees[employeeBox.SelectedIndex];
            var record = enrolledNow.FirstOrDefault(r => r.UserId == selected.Id);
            if (record is null)
            {
                enrollmentState.Text = "Лицо ещё не записано.";
                dialog.IsSecondaryButtonEnabled = false;
                return;
            }

            enrollmentState.Text =
                $"Лицо записано {record.UpdatedAtUtc.ToLocalTime():dd.MM.yyyy HH:mm} " +
                $"({record.Templates.Descriptors.Count} образцов). Повторная запись заменит данные.";
            dialog.IsSecondaryButtonEnabled = true;
        }
        RefreshState();
        employeeBox.SelectionChanged += (_, _) => RefreshState();

        dialog.PrimaryButtonClick += (s, args) =>
        {
            // The dialog always stays open on Record. Capture runs after this handler returns, and
            // progress is shown in this same dialog.
            args.Cancel = true;
            // This guard blocks a second capture while one is still stored in faceEnrollment.
            // Clicking Record again during a capture does nothing until OnCompleted runs or the
            // dialog closes.
            if (employeeBox.SelectedIndex < 0 || faceEnrollment is not null)
            {
                return;
            }

            var selected = employees[employeeBox.SelectedIndex];
            // The callbacks below change UI controls directly. The capture is given this window's
            // DispatcherQueue.
            var capture = new FaceEnrollmentCapture(selected.Id, selected.DisplayName, DispatcherQueue);
            void UpdateProgress(int captured, string text)
            {
                progressBar.Value = captured;
                progressText.Text = $"{captured}/{10}";
                guidance.Text = text;
            }

            capture.OnProgress = UpdateProgress;
            capture.OnCompleted = () =>
            {
                progressBar.Value = 10;
                progressText.Text = $"{10}/{10}";
                guidance.Text = $"Готово! Лицо сотрудника «{capture.DisplayName}» записано.";
                dialog.IsPrimaryButtonEnabled = true;
                employeeBox.IsEnabled = true;
                dialog.IsSecondaryButtonEnabled = true;
                // The local snapshot is patched instead of reloaded from FaceStore. Any older
                // record for the same user is dropped first, so the list holds at most one entry
                // per user. RefreshState then shows the new date and sample count.
                enrolledNow = enrolledNow.Where(r => r.UserId != capture.UserId)
                    .Append(new FaceTemplateRecord(
                        capture.UserId,
                        capture.DisplayName,
                        new PersonTemplates(capture.UserId, capture.Samples),
                        DateTimeOffset.UtcNow))
                    .ToList();
                RefreshState();
                ShowAction($"Лицо записано: {capture.DisplayName}.");
            };
            // Re-enabling Record and the employee box lets staff retry or pick someone else after
            // a failure.
            capture.OnFailed = message =>
            {
                guidance.Text = message;
                dialog.IsPrimaryButtonEnabled = true;
                employeeBox.IsEnabled = true;
            };

            progressBar.Value = 0;
            progressText.Text = $"0/{10}";
            guidance.Text = "Смотрите в камеру…";
            dialog.IsPrimaryButtonEnabled = false;
            dialog.IsSecondaryButtonEnabled = false;
            employeeBox.IsEnabled = false;
            // Storing the capture in the field is the last step, after the buttons and the
            // employee box are locked. The Closed handler reads this field to cancel a capture
            // that is still running.
            faceEnrollment = capture;
        };

        dialog.SecondaryButtonClick += async (s, args) =>
        {
            args.Cancel = true; // диалог не закрывается — удаление асинхронно
            if (employeeBox.SelectedIndex < 0)
            {
                return;
            }

            var selected = employees[employeeBox.SelectedIndex];
            try
            {
                await FaceStore.DeleteFaceTemplatesAsync(selected.Id, CancellationToken.None);
                // The flag is set only after the delete succeeds. A failed delete leaves both the
                // flag and the snapshot unchanged.
                faceTemplatesDirty = true;
                enrolledNow = enrolledNow.Where(r => r.UserId != selected.Id).ToList();
                RefreshState();
                guidance.Text = $"Данные лица сотрудника «{selected.DisplayName}» удалены.";
                ShowAction($"Данные лица удалены: {selected.DisplayName}.");
            }
            catch (Exception ex)
            {
                guidance.Text = $"Не удалось удалить данные лица: {ex.Message}";
            }
        };

        dialog.Closed += (s, args) =>
        {
            // Диалог закрыли (Esc / Close / свайп) во время записи — съёмка должна
            // остановиться, иначе будет тихо записано лицо без подтверждения.
            var active = faceEnrollment;
            if (active is not null)
            {
                active.Cancelled = true;
                faceEnrollment = null;
            }
        };

        await dialog.ShowAsync();
    }

    private async Task EditSupplierContactsAsync()
    {
        // Both checks are needed: the ready flag alone does not guarantee a link object. The
        // dialog is prefilled from that link.
        if (!_supplierLinkReady || _supplierLink is null)
        {
            ShowAction("Привязка к маркетплейсу ещё не готова.");
            return;
        }

        var errorText = new TextBlock
        {
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["DangerPrimaryBrush"],
            Visibility = Visibility.Collapsed
        };
        // Null address or phone values show as empty boxes.
        var addressBox = new TextBox
        {
            Header = "Адрес магазина (как покупатели находят вас)",
            Text = _supplierLink.StoreAddress ?? string.Empty,
            PlaceholderText = "ул. ..., Дангара"
        };
        var phoneBox = new TextBox
        {
            Header = "Телефон для звонков и WhatsApp",
            Text = _supplierLink.StorePhone ?? string.Empty,
            PlaceholderText = "+992 91 000 00 00"
        };
        var content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                addressBox, phoneBox, errorText,
                new TextBlock
                {
                    Text = "По этим данным покупатели видят, где вы находитесь, куда к вам заехать и по какому номеру связаться.",
                    TextWrapping = TextWrapping.WrapWholeWords,
                    Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextMutedBrush"]
                }
            }
        };

        var dialog = CreateMagicDialog("Контакты магазина для покупателей", content);
        var saved = false;
        dialog.PrimaryButtonClick += async (s, args) =>
        {
            errorText.Visibility = Visibility.Collapsed;
            // Both fields are required. Whitespace-only input counts as empty.
            if (string.IsNullOrWhiteSpace(addressBox.Text) || string.IsNullOrWhiteSpace(phoneBox.Text))
            {
                errorText.Text = "Заполните и адрес, и телефон.";
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
                return;
            }

            // The deferral holds the dialog open until the server answers. A failure can then
            // cancel the close and show the error inline.
            var deferral = args.GetDeferral();
            try
            {
                await syncClient.UpdateStoreContactAsync(
                    storeId,
                    new UpdateStoreContactRequest(addressBox.Text.Trim(), phoneBox.Text.Trim()),
                    CancellationToken.None);
                // saved is set only on success and read after the dialog closes. That is why the
                // confirmation never appears after Cancel or an error.
                saved = true;
            }
            catch (ApiRuleException ex)
            {
                errorText.Text = ex.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            catch (Exception ex)
            {
                errorText.Text = "Не удалось сохранить контакты: " + ex.Message;
                errorText.Visibility = Visibility.Visible;
                args.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };

        await dialog.ShowAsync();
        // The toast is shown only after the dialog has closed.
        if (saved)
        {
            ShowAction("Контакты обновлены. Покупатели видят новый адрес и телефон.");
        }
    }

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
