using Microsoft.Maui.Controls.Shapes;

namespace LandeVio.Owner.Android;

/// <summary>
/// Factories for the app's common controls, so every screen looks alike.
/// </summary>
public static class UI
{
    /// <summary>Alias of the icon font whose code points are in <see cref="Icons"/>.</summary>
    public const string IconFont = "MaterialSymbols";

    public static Label Muted(string text) => new()
    {
        Text = text, FontSize = 13, TextColor = Theme.TextSecondary, LineBreakMode = LineBreakMode.WordWrap,
    };

    public static Button IconButton(string glyph, Color foreground, Color background, double size, double fontSize) => new()
    {
        Text = glyph, FontFamily = IconFont, FontSize = fontSize, TextColor = foreground, BackgroundColor = background,
        WidthRequest = size, HeightRequest = size, CornerRadius = (int)(size / 2), Padding = 0,
    };

    public static Button PrimaryButton(string text) => new()
    {
        Text = text, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Colors.White,
        BackgroundColor = Theme.Primary, CornerRadius = 14, HeightRequest = 48,
    };

    public static Button SoftButton(string text) => new()
    {
        Text = text, FontSize = 16, TextColor = Theme.Primary, BackgroundColor = Color.FromArgb("#E8EEFB"),
        CornerRadius = 14, HeightRequest = 48,
    };

    public static Button GhostCloseButton() => new()
    {
        Text = Icons.Close, FontFamily = IconFont, FontSize = 18, TextColor = Theme.TextSecondary,
        BackgroundColor = Colors.Transparent, WidthRequest = 36, HeightRequest = 36, Padding = 0,
    };

    public static View TitleWithIcon(string glyph, Color accent, Color soft, string title) => new HorizontalStackLayout
    {
        Spacing = 10,
        Children =
        {
            new IconChip(glyph, accent, soft, 18),
            new Label { Text = title, FontSize = 18, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, VerticalOptions = LayoutOptions.Center },
        },
    };

    public static View Card(View content) => new Border
    {
        BackgroundColor = Colors.White, StrokeThickness = 0, Padding = new Thickness(14),
        StrokeShape = new RoundRectangle { CornerRadius = 18 }, Content = content,
    };

    public static Entry Entry(string placeholder, string text, bool isPassword) => new()
    {
        Placeholder = placeholder, Text = text, IsPassword = isPassword, FontSize = 16,
        TextColor = Theme.TextPrimary, BackgroundColor = Colors.White, HeightRequest = 48,
    };
}

/// <summary>
/// One row of a list: optional leading view, title and subtitle, then badge, value, trailing view
/// and a chevron; the whole row answers a tap when <c>onTap</c> is given.
/// </summary>
public sealed class ListRow : ContentView
{
    public ListRow(string title, string? subtitle = null, View? badge = null, string? value = null, Color? valueColor = null,
        View? trailing = null, bool showChevron = false, Action? onTap = null, View? leading = null)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        void Column(View view, GridLength width)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(width));
            view.VerticalOptions = LayoutOptions.Center;
            grid.Add(view, grid.ColumnDefinitions.Count - 1, 0);
        }

        if (leading is not null) Column(leading, GridLength.Auto);
        var text = new VerticalStackLayout { Spacing = 2 };
        text.Children.Add(new Label { Text = title, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Theme.TextPrimary, LineBreakMode = LineBreakMode.TailTruncation });
        if (!string.IsNullOrWhiteSpace(subtitle)) text.Children.Add(UI.Muted(subtitle));
        Column(text, GridLength.Star);
        if (badge is not null) Column(badge, GridLength.Auto);
        if (value is not null)
            Column(new Label { Text = value, FontSize = 15, FontAttributes = FontAttributes.Bold, TextColor = valueColor ?? Theme.TextPrimary }, GridLength.Auto);
        if (trailing is not null) Column(trailing, GridLength.Auto);
        if (showChevron)
            Column(new Label { Text = Icons.ChevronRight, FontFamily = UI.IconFont, FontSize = 20, TextColor = Theme.TextSecondary }, GridLength.Auto);

        Content = new Border
        {
            BackgroundColor = Colors.White, StrokeThickness = 0, Padding = new Thickness(12, 10), MinimumHeightRequest = 56,
            StrokeShape = new RoundRectangle { CornerRadius = 16 }, Content = grid,
        };
        if (onTap is not null) GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(onTap) });
    }
}

/// <summary>
/// An icon, a message and an optional action button, for lists with nothing to show.
/// </summary>
public sealed class EmptyStateView : ContentView
{
    public EmptyStateView(string glyph, string message, string? actionText = null, Action? action = null,
        Color? accent = null, Color? accentSoft = null)
    {
        var stack = new VerticalStackLayout { Spacing = 10, Padding = new Thickness(16, 24) };
        var chip = new IconChip(glyph, accent ?? Theme.TextSecondary, accentSoft ?? Color.FromArgb("#EDF1F5"), 26) { HorizontalOptions = LayoutOptions.Center };
        stack.Children.Add(chip);
        stack.Children.Add(new Label { Text = message, FontSize = 15, TextColor = Theme.TextSecondary, HorizontalTextAlignment = TextAlignment.Center });
        if (actionText is not null && action is not null)
        {
            var button = UI.SoftButton(actionText);
            button.HorizontalOptions = LayoutOptions.Center;
            button.Clicked += (_, _) => action();
            stack.Children.Add(button);
        }
        Content = stack;
    }
}

/// <summary>A round badge with the initials of a name.</summary>
public sealed class Avatar : ContentView
{
    public Avatar(string name, double size = 40)
    {
        var initials = string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(w => char.ToUpperInvariant(w[0])));
        Content = new Border
        {
            WidthRequest = size, HeightRequest = size, StrokeThickness = 0, BackgroundColor = Theme.AccentIndigoSoft,
            StrokeShape = new RoundRectangle { CornerRadius = size / 2 },
            Content = new Label
            {
                Text = initials, FontSize = size * 0.38, FontAttributes = FontAttributes.Bold, TextColor = Theme.AccentIndigo,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            },
        };
    }
}

/// <summary>A small coloured label: a counter or a status word.</summary>
public sealed class Badge : ContentView
{
    public Badge(string text, Color foreground, Color background)
    {
        Content = new Border
        {
            BackgroundColor = background, StrokeThickness = 0, Padding = new Thickness(8, 2),
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Content = new Label { Text = text, FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = foreground },
        };
    }

    public static Badge Counter(int count) => new(count > 99 ? "99+" : count.ToString(), Colors.White, Theme.Danger);
    public static Badge Neutral(string text) => new(text, Theme.TextSecondary, Color.FromArgb("#EDF1F5"));
    public static Badge Danger(string text) => new(text, Theme.AccentRose, Theme.AccentRoseSoft);
    public static Badge Warning(string text) => new(text, Theme.AccentAmber, Theme.AccentAmberSoft);
    public static Badge Teal(string text) => new(text, Theme.AccentTeal, Theme.AccentTealSoft);
}

/// <summary>An icon on a pale rounded square.</summary>
public sealed class IconChip : ContentView
{
    public IconChip(string glyph, Color accent, Color soft, double iconFontSize)
    {
        var size = iconFontSize * 2;
        Content = new Border
        {
            WidthRequest = size, HeightRequest = size, StrokeThickness = 0, BackgroundColor = soft,
            StrokeShape = new RoundRectangle { CornerRadius = size / 3 },
            Content = new Label
            {
                Text = glyph, FontFamily = UI.IconFont, FontSize = iconFontSize, TextColor = accent,
                HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
            },
        };
    }
}

/// <summary>A figure with its caption, as a tile.</summary>
public sealed class MetricTile : ContentView
{
    public MetricTile(string caption, string value, string? symbol = null, Color? accent = null, Color? softBack = null)
    {
        var stack = new VerticalStackLayout { Spacing = 6 };
        if (symbol is not null) stack.Children.Add(new IconChip(symbol, accent ?? Theme.Primary, softBack ?? Theme.Background, 16) { HorizontalOptions = LayoutOptions.Start });
        stack.Children.Add(new Label { Text = value, FontSize = 24, FontAttributes = FontAttributes.Bold, TextColor = accent ?? Theme.TextPrimary });
        stack.Children.Add(UI.Muted(caption));
        Content = UI.Card(stack);
    }
}

/// <summary>Grey placeholder rows shown while a list loads.</summary>
public static class SkeletonView
{
    public static View SkeletonList(int rows)
    {
        var stack = new VerticalStackLayout { Spacing = 8 };
        for (var i = 0; i < rows; i++)
            stack.Children.Add(new Border
            {
                HeightRequest = 56, StrokeThickness = 0, BackgroundColor = Color.FromArgb("#E9EDF2"),
                StrokeShape = new RoundRectangle { CornerRadius = 16 },
            });
        return stack;
    }
}

/// <summary>
/// The sheet that slides over a page. No screen of this app opens one yet, so the back button
/// always falls through to the page.
/// </summary>
public static class BottomSheet
{
    public static bool TryDismissCurrent() => false;
}
