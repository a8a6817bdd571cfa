using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LandeVio.App.WinUI;

/// <summary>
/// Searches the local network for ONVIF cameras as soon as it opens. The primary button adds the
/// selected camera (SelectedHost), or, with nothing selected, asks for manual entry
/// (ManualRequested); "Искать снова" repeats the search without closing.
/// </summary>
internal sealed class DiscoverCamerasDialog : ContentDialog
{
    private static readonly TimeSpan SearchWindow = TimeSpan.FromSeconds(3);

    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly ProgressRing ring = new() { Width = 20, Height = 20 };
    private readonly ListView list = new() { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 300 };
    private List<DiscoveredCamera> found = new();

    public DiscoverCamerasDialog()
    {
        // A class derived from ContentDialog has no default style of its own.
        Style = Microsoft.UI.Xaml.Application.Current.Resources["DefaultContentDialogStyle"] as Style;
        Title = "Найти камеры в сети";
        PrimaryButtonText = "Добавить вручную";
        SecondaryButtonText = "Искать снова";
        CloseButtonText = "Отмена";
        DefaultButton = ContentDialogButton.Primary;
        var statusRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { ring, status } };
        Content = new StackPanel { Spacing = 10, Width = 420, Children = { statusRow, list } };

        list.SelectionChanged += (_, _) =>
            PrimaryButtonText = list.SelectedIndex >= 0 ? "Добавить выбранную" : "Добавить вручную";
        PrimaryButtonClick += (_, _) =>
        {
            SelectedHost = list.SelectedIndex >= 0 ? found[list.SelectedIndex].Host : null;
            ManualRequested = SelectedHost is null;
        };
        SecondaryButtonClick += (sender, args) =>
        {
            args.Cancel = true;
            _ = SearchAsync();
        };
        Opened += (sender, args) => _ = SearchAsync();
    }

    public string? SelectedHost { get; private set; }

    public bool ManualRequested { get; private set; }

    private async Task SearchAsync()
    {
        if (ring.IsActive) return;
        ring.IsActive = true;
        IsSecondaryButtonEnabled = false;
        status.Text = "Ищем камеры в локальной сети…";
        list.Items.Clear();
        try
        {
            found = (await OnvifDiscovery.ProbeAsync(SearchWindow, CancellationToken.None)).ToList();
            foreach (var camera in found)
                list.Items.Add(camera.Host + "  ·  " + camera.Hint);
            status.Text = found.Count > 0
                ? $"Найдено камер: {found.Count}. Выберите камеру и нажмите «Добавить выбранную»."
                : "Камеры не найдены. Проверьте, что камера и компьютер в одной сети и в камере включён ONVIF, или добавьте её вручную.";
        }
        catch (Exception ex)
        {
            status.Text = "Поиск не удался: " + ex.Message;
        }
        finally
        {
            ring.IsActive = false;
            IsSecondaryButtonEnabled = true;
        }
    }
}
