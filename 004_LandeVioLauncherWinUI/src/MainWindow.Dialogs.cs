using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using LandeVio.Application.Billing;

namespace LandeVio.Launcher.WinUI
{
    public sealed partial class MainWindow
    {
        private async void RenewPlan_Click(object sender, RoutedEventArgs e)
        {
            if (cashierLauncherMode)
            {
                SetStatus("Продление тарифа доступно только в полном режиме launcher.");
                return;
            }

            if (!licenseCache.Exists())
            {
                ShowView(LauncherView.Auth);
                SetStatus("Сначала создайте аккаунт или войдите, затем можно продлить тариф.");
                return;
            }

            try
            {
                if (plans.Count == 0)
                {
                    List<PlanDto> loaded = await GetAsync<List<PlanDto>>("/api/launcher/plans");
                    plans = loaded.Select(PlanChoice.From).ToList();
                    PlansList.ItemsSource = plans;
                    PlanCombo.ItemsSource = plans;
                }

                if (plans.Count == 0)
                {
                    SetStatus("Продление недоступно: тарифы не загружены.");
                    return;
                }

                var planBox = new ComboBox
                {
                    Header = "Тариф для продления",
                    ItemsSource = plans,
                    DisplayMemberPath = "Display",
                    SelectedIndex = Math.Max(0, PlanCombo.SelectedIndex)
                };
                var payerNameBox = new TextBox { Header = "Имя плательщика", Text = PayerNameBox.Text };
                var payerPhoneBox = new TextBox { Header = "Телефон плательщика", Text = PayerPhoneBox.Text };
                var noteBox = new TextBox { Header = "Комментарий / номер перевода", Text = PaymentNoteBox.Text };

                var panel = new StackPanel { Spacing = 10, Width = 420 };
                panel.Children.Add(new TextBlock
                {
                    Text = $"Оплатите выбранный тариф в Dushanbe City Bank на номер {CommercialBillingRules.PaymentNumber}. После оплаты отправьте заявку и звоните {CommercialBillingRules.SetupPhone}.",
                    TextWrapping = TextWrapping.Wrap
                });
                panel.Children.Add(planBox);
                panel.Children.Add(payerNameBox);
                panel.Children.Add(payerPhoneBox);
                panel.Children.Add(noteBox);

                var dialog = new ContentDialog
                {
                    Title = "Продлить тариф",
                    Content = panel,
                    PrimaryButtonText = "Продлить",
                    CloseButtonText = "Отмена",
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = this.Content.XamlRoot
                };

                if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                {
                    return;
                }

                var plan = planBox.SelectedItem as PlanChoice;
                if (plan == null)
                {
                    SetStatus("Продление отменено: выберите тариф.");
                    return;
                }

                await RunAsync(() => SubmitRenewalAsync(plan, payerNameBox.Text, payerPhoneBox.Text, noteBox.Text));
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        private async Task<bool> PromptLauncherPasswordAsync()
        {
            var passwordBox = new PasswordBox { Header = "Пароль администратора launcher" };
            var panel = new StackPanel { Spacing = 10, Width = 420 };
            panel.Children.Add(passwordBox);
            if (!HasCustomLauncherPassword())
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "Пароль launcher еще не меняли. Для выхода из режима кассира введите стандартный пароль администратора.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 82, 97, 116))
                });
            }

            var dialog = new ContentDialog
            {
                Title = "Разблокировать настройки",
                Content = panel,
                PrimaryButtonText = "Разблокировать",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.Content.XamlRoot
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return false;
            }

            if (LauncherPasswordMatches(passwordBox.Password))
            {
                return true;
            }

            SetStatus(HasCustomLauncherPassword()
                ? "Настройки не открыты: неверный пароль администратора."
                : "Настройки не открыты: неверный пароль. Если его еще не меняли, используйте стандартный пароль администратора.");
            return false;
        }

        private async Task ShowDeviceLimitDialogAsync(DeviceLimitException ex)
        {
            SetStatus(ex.Message);
            try
            {
                var dialog = new ContentDialog
                {
                    Title = "Лимит устройств LANDEVIO",
                    Content = new TextBlock
                    {
                        Text = ex.Message + "\n\nЭтот компьютер новый для вашего аккаунта, а все места уже заняты другими ПК. Уже работающие кассы продолжают работать как обычно.\n\nЧто можно сделать:\n• отключить неиспользуемый компьютер в LANDEVIO ADMIN (раздел «Устройства»);\n• или позвонить в поддержку — мы поможем освободить место.",
                        TextWrapping = TextWrapping.Wrap,
                        MaxWidth = 460
                    },
                    CloseButtonText = "Понятно",
                    DefaultButton = ContentDialogButton.Close,
                    XamlRoot = this.Content.XamlRoot
                };
                await dialog.ShowAsync();
            }
            catch
            {
            }
        }

        private async Task ShowDetailsDialogAsync(string title, string detail)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = new ScrollViewer
                {
                    Content = new TextBlock { Text = detail, TextWrapping = TextWrapping.WrapWholeWords },
                    MaxHeight = 360
                },
                CloseButtonText = "Закрыть",
                XamlRoot = this.Content.XamlRoot
            };
            await dialog.ShowAsync();
        }

        private async Task ChangeLauncherPasswordAsync()
        {
            var cashierBox = new CheckBox { Content = "Включить режим кассира", IsChecked = cashierLauncherMode };
            var currentPasswordBox = new PasswordBox { Header = "Текущий пароль для смены" };
            var newPasswordBox = new PasswordBox { Header = "Новый пароль launcher" };
            var repeatPasswordBox = new PasswordBox { Header = "Повторите новый пароль" };

            var panel = new StackPanel { Spacing = 10, Width = 460 };
            panel.Children.Add(new TextBlock
            {
                Text = cashierLauncherMode
                    ? "Настройки разблокированы. Можно вернуть полный launcher или поменять пароль."
                    : "В обычном режиме настройки открываются без пароля. Пароль нужен только для выхода из режима кассира.",
                TextWrapping = TextWrapping.Wrap
            });
            if (!HasCustomLauncherPassword())
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "Пароль launcher пока стандартный: admin123. Поменяйте его перед передачей кассиру.",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(ColorHelper.FromArgb(255, 11, 122, 75))
                });
            }
            panel.Children.Add(cashierBox);
            panel.Children.Add(currentPasswordBox);
            panel.Children.Add(newPasswordBox);
            panel.Children.Add(repeatPasswordBox);

            var dialog = new ContentDialog
            {
                Title = "Настройки launcher",
                Content = panel,
                PrimaryButtonText = "Сохранить",
                CloseButtonText = "Отмена",
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = this.Content.XamlRoot
            };

            if (await dialog.ShowAsync() != ContentDialogResult.Primary)
            {
                return;
            }

            bool changePassword = !string.IsNullOrWhiteSpace(newPasswordBox.Password) || !string.IsNullOrWhiteSpace(repeatPasswordBox.Password);
            if (changePassword)
            {
                if (!LauncherPasswordMatches(currentPasswordBox.Password))
                {
                    SetStatus("Пароль launcher не изменен: текущий пароль неверный.");
                    return;
                }

                if (newPasswordBox.Password.Length < 4)
                {
                    SetStatus("Пароль launcher не изменен: минимум 4 символа.");
                    return;
                }

                if (newPasswordBox.Password != repeatPasswordBox.Password)
                {
                    SetStatus("Пароль launcher не изменен: повтор не совпадает.");
                    return;
                }

                SaveLauncherPassword(newPasswordBox.Password);
            }

            cashierLauncherMode = cashierBox.IsChecked.GetValueOrDefault();
            SaveCashierMode(cashierLauncherMode);
            ShowView(LauncherView.Main);
            SetStatus(changePassword ? "Настройки сохранены. Пароль launcher обновлен." : "Настройки launcher сохранены.");
        }
    }
}
