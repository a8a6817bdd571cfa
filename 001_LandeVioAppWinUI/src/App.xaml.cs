using Microsoft.UI.Xaml;

namespace LandeVio.App.WinUI;

public partial class App : Microsoft.UI.Xaml.Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Opens a new main window on launch; Activate brings it to the foreground.
    /// </summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var window = new MainWindow();
        window.Activate();
    }
}
