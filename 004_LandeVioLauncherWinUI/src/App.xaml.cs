/*
 * Starts the WinUI application: loads its XAML resources, then creates and shows the main launcher
 * window on launch.
 */
using Microsoft.UI.Xaml;

namespace LandeVio.Launcher.WinUI;

public partial class App : Microsoft.UI.Xaml.Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        new MainWindow().Activate();
    }
}
