using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;

namespace LandeVio.Launcher.WinUI;

/// <summary>
/// Sizes a window at start and remembers its size and place per key in
/// %LOCALAPPDATA%\LANDEVIO\window-sizes.json, so the launcher ("launcher") and the POS window
/// ("pos") each reopen where they were closed. Sizes are given in device-independent pixels and
/// scaled to the monitor's DPI; the minimum size holds while the user resizes.
/// </summary>
public static class LandeVioWindowSizing
{
    private static readonly string PathValue = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO", "window-sizes.json");

    private sealed record SavedBounds(int X, int Y, int Width, int Height);

    public static void Apply(Window window, string key, double width, double height, double minWidth, double minHeight)
    {
        var appWindow = window.AppWindow;
        var dpi = GetDpiForWindow(Win32Interop.GetWindowFromWindowId(appWindow.Id));
        var scale = dpi > 0 ? dpi / 96d : 1d;
        var minimumWidth = (int)Math.Round(minWidth * scale);
        var minimumHeight = (int)Math.Round(minHeight * scale);
        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth = minimumWidth;
            presenter.PreferredMinimumHeight = minimumHeight;
        }

        // A saved size is kept, never below the minimum; a saved place is used only while it still
        // lies on a monitor, otherwise the window is centred on the work area of its own monitor.
        var saved = Load().GetValueOrDefault(key);
        var workArea = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var w = Math.Max(minimumWidth, saved?.Width ?? Math.Min((int)Math.Round(width * scale), workArea.Width));
        var h = Math.Max(minimumHeight, saved?.Height ?? Math.Min((int)Math.Round(height * scale), workArea.Height));
        var bounds = new RectInt32(saved?.X ?? 0, saved?.Y ?? 0, w, h);
        if (saved is null || DisplayArea.GetFromRect(bounds, DisplayAreaFallback.None) is null)
            bounds = new RectInt32(workArea.X + Math.Max(0, (workArea.Width - w) / 2), workArea.Y + Math.Max(0, (workArea.Height - h) / 2), w, h);
        appWindow.MoveAndResize(bounds);

        // Only a restored window is remembered, so closing while maximised or minimised keeps the
        // last normal size.
        window.Closed += (_, _) =>
        {
            if (appWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Restored })
                Save(key, new SavedBounds(appWindow.Position.X, appWindow.Position.Y, appWindow.Size.Width, appWindow.Size.Height));
        };
    }

    private static Dictionary<string, SavedBounds> Load()
    {
        try
        {
            return File.Exists(PathValue)
                ? JsonSerializer.Deserialize<Dictionary<string, SavedBounds>>(File.ReadAllText(PathValue)) ?? new()
                : new();
        }
        catch
        {
            // A damaged file only means default sizes.
            return new();
        }
    }

    private static void Save(string key, SavedBounds bounds)
    {
        try
        {
            var all = Load();
            all[key] = bounds;
            Directory.CreateDirectory(Path.GetDirectoryName(PathValue)!);
            File.WriteAllText(PathValue, JsonSerializer.Serialize(all));
        }
        catch
        {
            // Remembering the size must never stop the window from closing.
        }
    }

    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint hwnd);
}
