using System.Net;
using System.Text.Json;
using System.Net.Http.Json;
using Microsoft.Maui.Networking;
using Microsoft.Maui.Media;
using Microsoft.Maui.Controls.Shapes;
#if ANDROID
using Android.App;
using Android.Content.PM;
using AndroidX.Core.Content;
#endif

namespace LandeVio.Owner.Android.Pages;

    public abstract class OwnerSectionPage : ContentPage
    {
        protected readonly SessionState session;
        protected readonly IMobileLocalStore localStore;
        protected readonly ApiClient api;
        protected readonly OfflineQueue queue;
        protected readonly VerticalStackLayout body = new() { Spacing = 12 };
        protected readonly VerticalStackLayout headerHost = new() { Spacing = 0 };
        protected readonly Label statusLabel;
        private readonly Label hintLabel = new()
            {
                FontSize = 13,
                TextColor = Theme.AccentAmber,
                IsVisible = false
            };
        protected readonly string sectionTitle;
        private readonly VerticalStackLayout scrollRoot;

        protected OwnerSectionPage(string sectionTitle)
        {
            this.sectionTitle = sectionTitle;
            session = AppServices.Get<SessionState>();
            localStore = AppServices.Get<IMobileLocalStore>();
            api = AppServices.Get<ApiClient>();
            queue = AppServices.Get<OfflineQueue>();
            Title = sectionTitle;
            BackgroundColor = Theme.Background;
            statusLabel = UI.Muted(string.Empty);
            scrollRoot = new VerticalStackLayout
            {
                Children =
                {
                    headerHost,
                    new VerticalStackLayout
                    {
                        Padding = new Thickness(16, 18, 16, 92),
                        Spacing = 14,
                        Children = { body },
                    },
                },
            };
            var scroll = new ScrollView { Content = scrollRoot };
            RefreshView refresher = new()
            {
                RefreshColor = Theme.Primary,
                Content = scroll,
            };
            refresher.Refreshing += async (_, _) =>
            {
                try
                {
                    await LoadAsync(false);
                }
                catch (Exception ex)
                {
                    SetStatus("Ошибка обновления: " + Formats.Friendly(ex));
                }
                finally
                {
                    refresher.IsRefreshing = false;
                }
            };
            Grid root = new()
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto),
                },
            };
            root.Add(refresher, 0, 0);
            root.Add(BottomStatus(), 0, 1);
            Button refreshFab = UI.IconButton(Icons.Refresh, Colors.White, Theme.Primary, 52, 26);
            refreshFab.Shadow = new Shadow
            {
                Brush = new SolidColorBrush(Theme.Primary),
                Opacity = 0.35f,
                Radius = 14,
                Offset = new Point(0, 5),
            };
            refreshFab.HorizontalOptions = LayoutOptions.End;
            refreshFab.VerticalOptions = LayoutOptions.End;
            refreshFab.Margin = new Thickness(0, 0, 16, 14);
            refreshFab.Clicked += async (_, _) =>
            {
                refreshFab.IsEnabled = false;
                try
                {
                    SetStatus("Обновляем с сервера…");
                    await LoadAsync(false);
                    SetStatus("Обновлено.");
                }
                catch (Exception ex)
                {
                    SetStatus("Ошибка обновления: " + Formats.Friendly(ex));
                }
                finally
                {
                    refreshFab.IsEnabled = true;
                }
            };
            root.Add(refreshFab, 0, 0);
            Content = root;
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            queue.StatusChanged -= SetStatus;
            queue.StatusChanged += SetStatus;
            queue.StatusChanged -= RefreshSyncHint;
            queue.StatusChanged += RefreshSyncHint;
            UpdateSyncHint();
            try
            {
                AnimateAppear();
                var cacheFirst = !OwnerState.ForceNetworkOnce;
                OwnerState.ForceNetworkOnce = false;
                await LoadAsync(cacheFirst);
            }
            catch (Exception ex)
            {
                SetStatus("Ошибка загрузки: " + Formats.Friendly(ex));
            }
        }

        /// <summary>Краткая анимация появления страницы.</summary>
        private void AnimateAppear()
        {
            scrollRoot.Opacity = 0;
            scrollRoot.TranslationY = 12;
            scrollRoot.FadeTo(1, 180);
            scrollRoot.TranslateTo(0, 0, 180, Easing.CubicOut);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            queue.StatusChanged -= SetStatus;
            queue.StatusChanged -= RefreshSyncHint;
        }

        private void RefreshSyncHint(string _)
        {
            UpdateSyncHint();
        }

        private void UpdateSyncHint()
        {
            var pending = queue.PendingSales.Count + queue.PendingReceipts.Count;
            var offline = Connectivity.Current.NetworkAccess != NetworkAccess.Internet;
            var text = Formats.SyncHint(pending, offline);
            hintLabel.Text = text ?? string.Empty;
            hintLabel.IsVisible = text != null;
        }

        /// <summary>Суффикс возраста кэша для статус-текста (если можем прочитать время).</summary>
        private string CacheSuffix(string cacheKey)
        {
            var stamp = Formats.CacheStamp(localStore.GetCacheUpdatedAt(cacheKey));
            if (stamp == null) return string.Empty;
            return " · " + stamp;
        }

        protected abstract Task LoadAsync(bool useCacheFirst);

        protected void BeginSection()
        {
            body.Children.Clear();
            body.Children.Add(UI.Muted("Раздел: " + sectionTitle + " · период " + Formats.PeriodTitle(OwnerState.Period)));
        }

        protected void BeginRestyledSection(string? caption = null)
        {
            body.Children.Clear();
            var header = new VerticalStackLayout { Spacing = 2 };
            header.Children.Add(new Label
            {
                Text = sectionTitle,
                FontSize = 26,
                FontAttributes = FontAttributes.Bold,
                TextColor = Theme.TextPrimary
            });
            if (!string.IsNullOrWhiteSpace(caption))
            {
                header.Children.Add(new Label
                {
                    Text = caption,
                    FontSize = 13,
                    TextColor = Theme.TextSecondary,
                });
            }
            body.Children.Add(header);
        }

        /// <summary>
        /// GET к выбранному endpoint с кэшем и офлайн-режимом.
        /// Авторизация идёт через ApiClient. При 401 возвращает AuthRequired.
        /// </summary>
        protected async Task<LoadOutcome> LoadEndpointAsync<T>(
            string path,
            string cacheKey,
            Action<T> render,
            bool useCacheFirst)
        {
            var cacheShown = false;
            if (useCacheFirst && TryRenderCache(cacheKey, render))
            {
                cacheShown = true;
                SetStatus("Показаны сохранённые данные" + CacheSuffix(cacheKey) + ". Обновляем...");
            }

            try
            {
                using var request = api.AuthorizedRequest(HttpMethod.Get, path);
                using var response = await ApiClient.Http.SendAsync(request);
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    SetStatus("Требуется вход.");
                    return LoadOutcome.AuthRequired;
                }
                if (!response.IsSuccessStatusCode)
                {
                    var serverDown = (int)response.StatusCode >= 500;
                    if (cacheShown || TryRenderCache(cacheKey, render))
                    {
                        SetStatus((serverDown ? "Сервер недоступен — показаны сохранённые данные"
                            : "Не удалось обновить — показаны сохранённые данные") + CacheSuffix(cacheKey) + ".");
                        return LoadOutcome.CacheOnly;
                    }
                    SetStatus(serverDown
                        ? "Сервер недоступен, попробуйте позже."
                        : $"Не удалось загрузить данные (HTTP {(int)response.StatusCode}).");
                    return LoadOutcome.ServerError;
                }

                var json = await response.Content.ReadAsStringAsync();
                localStore.SetCache(cacheKey, json);
                var data = JsonSerializer.Deserialize<T>(json, ApiClient.JsonOptions);
                if (data != null)
                {
                    render(data);
                    SetStatus("Данные обновлены.");
                }
                return LoadOutcome.Fresh;
            }
            catch (Exception)
            {
                if (cacheShown || TryRenderCache(cacheKey, render))
                {
                    SetStatus("Нет связи — показаны сохранённые данные"
                        + CacheSuffix(cacheKey) + ".");
                    return LoadOutcome.CacheOnly;
                }
                SetStatus("Нет связи с сервером. Проверьте подключение.");
                return LoadOutcome.Offline;
            }
        }

        protected async Task LoadEndpointWithSkeletonAsync<T>(
            string path,
            string cacheKey,
            Action<T> render,
            bool useCacheFirst,
            int skeletonRows)
        {
            View? skeleton = null;
            if (string.IsNullOrWhiteSpace(localStore.GetCache(cacheKey)))
            {
                skeleton = SkeletonView.SkeletonList(skeletonRows);
                body.Children.Add(skeleton);
            }

            var rendered = false;
            var outcome = await LoadEndpointAsync<T>(path, cacheKey, value => { rendered = true; render(value); }, useCacheFirst);
            if (!rendered && skeleton != null)
            {
                body.Children.Remove(skeleton);
                body.Children.Add(FailureState(outcome));
            }
        }

        protected EmptyStateView FailureState(LoadOutcome outcome)
        {
            switch (outcome)
            {
                case LoadOutcome.AuthRequired:
                    return new EmptyStateView(Icons.Person,
                        "Требуется вход. Сессия истекла — войдите заново.", "Войти",
                        () => AppRoot.SetRoot(RootKind.Login),
                        Theme.AccentAmber, Theme.AccentAmberSoft);
                case LoadOutcome.ServerError:
                    return new EmptyStateView(Icons.Sync,
                        "Сервер недоступен, попробуйте позже.", "Повторить",
                        () => _ = LoadAsync(false),
                        Theme.AccentRose, Theme.AccentRoseSoft);
                default:
                    return new EmptyStateView(Icons.Sync,
                        "Не удалось загрузить данные. Проверьте подключение.", "Повторить",
                        () => _ = LoadAsync(false),
                        Theme.AccentRose, Theme.AccentRoseSoft);
            }
        }

        protected bool TryRenderCache<T>(string cacheKey, Action<T> render)
        {
            var json = localStore.GetCache(cacheKey);
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }
            try
            {
                var data = JsonSerializer.Deserialize<T>(json, ApiClient.JsonOptions);
                if (data == null)
                {
                    return false;
                }
                render(data);
                return true;
            }
            catch
            {
                return false;
            }
        }

        protected enum LoadOutcome
        {
            Fresh,
            CacheOnly,
            AuthRequired,
            ServerError,
            Offline
        }

        protected View PeriodButtons()
        {
            Grid grid = new()
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Star),
                },
                ColumnSpacing = 8,
            };
            grid.Add(PeriodButton("Сегодня", "today"), 0, 0);
            grid.Add(PeriodButton("7 дней", "7d"), 1, 0);
            grid.Add(PeriodButton("30 дней", "30d"), 2, 0);
            return grid;
        }

        private Button PeriodButton(string text, string period)
        {
            Button b = OwnerState.Period == period ? UI.PrimaryButton(text) : UI.SoftButton(text);
            b.HeightRequest = 44;
            b.FontSize = 14;
            b.CornerRadius = 22;
            b.Clicked += async (_, _) =>
            {
                OwnerState.Period = period;
                await LoadAsync(false);
            };
            return b;
        }

        private View BottomStatus()
        {
            return new VerticalStackLayout
            {
                Children =
                {
                    new BoxView { HeightRequest = 1, BackgroundColor = Color.FromArgb("#EDF1F5") },
                    new Border
                    {
                        BackgroundColor = Colors.White,
                        StrokeThickness = 0,
                        Padding = new Thickness(14, 10),
                        Content = new VerticalStackLayout
                        {
                            Spacing = 2,
                            Children = { hintLabel, statusLabel },
                        },
                    },
                },
            };
        }

        protected void SetStatus(string message)
        {
            statusLabel.Text = message;
        }
    }
