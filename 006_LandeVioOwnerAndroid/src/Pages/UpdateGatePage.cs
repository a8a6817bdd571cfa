using LandeVio.Application.Billing;

namespace LandeVio.Owner.Android.Pages;

/// <summary>
/// Stands between login and the app while a newer release exists: a required one must be
/// installed first, an optional one can be put off.
/// </summary>
public sealed class UpdateGatePage : ContentPage
{
    public UpdateGatePage(AppReleaseDto release, Action proceed)
    {
        Title = "Обновление";
        BackgroundColor = Theme.Background;
        var status = UI.Muted(release.IsRequired
            ? "Эта версия больше не поддерживается. Установите обновление, чтобы продолжить."
            : "Можно обновиться сейчас или позже.");
        var download = UI.PrimaryButton("Скачать обновление");
        download.Clicked += async (_, _) =>
        {
            try { await Launcher.Default.OpenAsync(release.DownloadUrl); }
            catch (Exception ex) { status.Text = "Не удалось открыть загрузку: " + ex.Friendly(); }
        };
        var stack = new VerticalStackLayout
        {
            Padding = new Thickness(24, 60, 24, 24),
            Spacing = 14,
            Children =
            {
                new Label { Text = $"Доступна версия {release.Version}", FontSize = 24, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                UI.Muted(release.ReleaseNotes),
                download,
                status,
            },
        };
        if (!release.IsRequired)
        {
            var later = UI.SoftButton("Позже");
            later.Clicked += (_, _) => proceed();
            stack.Children.Add(later);
        }
        Content = new ScrollView { Content = stack };
    }

    /// <summary>
    /// Calls <paramref name="proceed"/> at once when this version is current; otherwise shows the
    /// gate, which proceeds only when the update may be put off.
    /// </summary>
    public static async Task GateThenAsync(AppUpdater updater, Action proceed)
    {
        var release = await updater.CheckAsync();
        if (release is null || !updater.IsNewer(release))
        {
            proceed();
            return;
        }
        Microsoft.Maui.Controls.Application.Current!.Windows[0].Page = new UpdateGatePage(release, proceed);
    }
}
