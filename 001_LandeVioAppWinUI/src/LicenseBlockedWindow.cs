/*
 * Builds a standalone window that reports blocked access, showing a fixed heading, the caller's
 * message and fixed guidance text above a button that closes the window.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace LandeVio.App.WinUI;

public static class LicenseBlockedWindow
{
    /// <summary>
    /// Returns the window without activating it, so the caller must call Activate for it to appear
    /// on screen.
    /// </summary>
    public static Window Create(string message, Action? openMainWindow = null)
    {
        var window = new Window { Title = "LANDEVIO License" };
        var root = new StackPanel
        {
            MaxWidth = 640,
            Spacing = 14,
            Padding = new Microsoft.UI.Xaml.Thickness(28)
        };
        root.Children.Add(new TextBlock
        {
            Text = "Доступ к LANDEVIO заблокирован",
            FontSize = 24,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold
        });
        // Whole-word wrapping keeps a long caller-supplied message inside the panel's 640-wide
        // column instead of clipping it.
        root.Children.Add(new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.WrapWholeWords
        });
        root.Children.Add(new TextBlock
        {
            Text = "Для коммерческой версии откройте LANDEVIO Launcher. Можно начать 3 месяца trial или оплатить через Dushanbe City Bank: 000000000. После оплаты звоните: +000000000000.",
            TextWrapping = TextWrapping.WrapWholeWords
        });
        var close = new Button { Content = "Закрыть" };
        // The handler captures the local window, so this button closes only the window it was
        // built with.
        close.Click += (_, _) => window.Close();
        root.Children.Add(close);
        window.Content = root;
        return window;
    }
}
