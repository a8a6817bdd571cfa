using LandeVio.Owner.Android.Pages.Chat;
using LandeVio.Owner.Android.Pages.Erp;
using LandeVio.Owner.Android.Pages.Finance;
using LandeVio.Owner.Android.Pages.Inventory;

namespace LandeVio.Owner.Android.Pages;

/// <summary>
/// The owner's root: one tab per section, each with its own navigation stack.
/// </summary>
public sealed class OwnerShell : Shell
{
    public OwnerShell()
    {
        Routing.RegisterRoute("chatmessages", typeof(ChatMessagesPage));
        BackgroundColor = Theme.Background;
        var tabs = new TabBar();
        tabs.Items.Add(Tab("chat", "Чат", Icons.Chat, new ChatThreadsPage()));
        tabs.Items.Add(Tab("prices", "Цены", Icons.Storefront, new PricePushPage()));
        tabs.Items.Add(Tab("replenishment", "Склад", Icons.Inventory2, new ReplenishmentPage()));
        tabs.Items.Add(Tab("debts", "Долги", Icons.AccountBalanceWallet, new DebtsQuickPage()));
        tabs.Items.Add(Tab("more", "Ещё", Icons.MoreHoriz, MorePage()));
        Items.Add(tabs);
    }

    private static ShellContent Tab(string route, string title, string glyph, Page page) => new()
    {
        Route = route,
        Title = title,
        Icon = new FontImageSource { Glyph = glyph, FontFamily = UI.IconFont },
        Content = page,
    };

    private static ContentPage MorePage()
    {
        var session = AppServices.Get<SessionState>();
        var page = new ContentPage { Title = "Ещё", BackgroundColor = Theme.Background };
        var receipt = UI.PrimaryButton("Приёмка товара");
        receipt.Clicked += async (_, _) => await page.Navigation.PushAsync(new GoodsReceiptPage());
        page.Content = new VerticalStackLayout
        {
            Padding = new Thickness(16, 22),
            Spacing = 14,
            Children =
            {
                new Label { Text = session.BusinessName, FontSize = 26, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary },
                UI.Muted($"{session.OwnerName} · {session.StoreName}"),
                receipt,
            },
        };
        return page;
    }
}
