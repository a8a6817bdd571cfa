namespace LandeVio.Owner.Android.Pages;

/// <summary>
/// The cashier's root. The point-of-sale screens are not part of this app's sources; this page
/// names the signed-in cashier and store.
/// </summary>
public sealed class PosRootPage : ContentPage
{
    public PosRootPage()
    {
        var session = AppServices.Get<SessionState>();
        Title = "Касса";
        BackgroundColor = Theme.Background;
        Content = new VerticalStackLayout
        {
            Padding = new Thickness(24, 60, 24, 24),
            Spacing = 10,
            Children =
            {
                new Label { Text = "Касса · " + session.StoreName, FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                UI.Muted("Кассир: " + session.OwnerName),
            },
        };
    }
}
