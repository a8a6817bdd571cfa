using Microsoft.UI.Xaml;

namespace LandeVio.App.WinUI;

public partial class App : Microsoft.UI.Xaml.Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The licence decides the start: refused opens LicenseBlockedWindow, otherwise the main window
    /// opens, with the grace date when the licence runs on its offline grace. A later check that
    /// refuses closes the main window the same way.
    /// </summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        var licence = LicenseGate.Check();
        if (!licence.Allowed)
        {
            LicenseBlockedWindow.Create(licence.Message).Activate();
            return;
        }

        var window = new MainWindow(licence.GraceUntilUtc);
        void Stop(string message)
        {
            LicenseGate.Refused -= Stop;
            LicenseBlockedWindow.Create(message).Activate();
            window.Close();
        }

        LicenseGate.Refused += Stop;
        window.Activate();
    }
}
