namespace LandeVio.Owner.Android;

/// <summary>
/// Switches the window between the login screen, the owner's shell and the cashier's POS.
/// </summary>
public static class AppRoot
{
    public static Page Create(RootKind kind) => kind switch
    {
        RootKind.Owner => new Pages.OwnerShell(),
        RootKind.Pos => new NavigationPage(new Pages.PosRootPage()),
        _ => new Pages.LoginPage(),
    };

    public static void SetRoot(RootKind kind) =>
        Microsoft.Maui.Controls.Application.Current!.Windows[0].Page = Create(kind);
}
