/*
 * Finds the executables of the LandeVio app and the LandeVio ERP program. If none exists, it falls
 * back to a `dotnet run` of the source project found above the launcher's base directory. Each
 * candidate list is a lazy iterator in priority order, normalized to full paths and deduplicated,
 * so the first existing file wins and later locations are never probed. The diagnostics methods
 * walk the same lists to report which paths exist when launching fails, and the failure dialog can
 * start an update check. A SHA-256 helper hashes a file to hex.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Windows.AppNotifications;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;
using Microsoft.UI.Xaml.Documents;
using System.Linq;

namespace LandeVio.Launcher.WinUI
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Stops at the first candidate that exists, with the executable's folder as working
        /// directory. The last argument is true only when the path lies under a
        /// src\LandeVio.App.WinUI\bin folder. The base-directory fallback covers a null folder
        /// name.
        /// </summary>
        private static LandeVioLaunchTarget? FindLandeVioApp()
        {
            foreach (var candidate in LandeVioAppExecutableCandidates())
            {
                if (File.Exists(candidate))
                {
                    return new LandeVioLaunchTarget(
                        candidate,
                        string.Empty,
                        Path.GetDirectoryName(candidate) ?? AppContext.BaseDirectory,
                        false,
                        IsDevelopmentPath(candidate));
                }
            }
            // The project is only searched when no executable was found, so a built or installed
            // copy always takes priority over running from source.
            var project = FindLandeVioAppProject();
            if (!string.IsNullOrWhiteSpace(project))
            {
                return new LandeVioLaunchTarget(
                    "dotnet",
                    $"run --project \"{project}\"",
                    Path.GetFullPath(Path.Combine(Path.GetDirectoryName(project)!, "..", "..")),
                    false,
                    true);
            }
            // Null means neither an executable nor a project was found.
            return null;
        }
        /// <summary>
        /// Same two-stage lookup as for the app, with the ERP candidate list, project and
        /// development-path test.
        /// </summary>
        private static LandeVioLaunchTarget? FindLandeVioErpApp()
        {
            foreach (var candidate in LandeVioErpExecutableCandidates())
            {
                if (File.Exists(candidate))
                {
                    return new LandeVioLaunchTarget(
                        candidate,
                        string.Empty,
                        Path.GetDirectoryName(candidate) ?? AppContext.BaseDirectory,
                        false,
                        IsErpDevelopmentPath(candidate));
                }
            }

            var project = FindLandeVioErpProject();
            if (!string.IsNullOrWhiteSpace(project))
            {
                return new LandeVioLaunchTarget(
                    "dotnet",
                    $"run --project \"{project}\"",
                    Path.GetFullPath(Path.Combine(Path.GetDirectoryName(project)!, "..", "..")),
                    false,
                    true);
            }

            return null;
        }
        /// <summary>
        /// GetFullPath turns each raw path into one canonical form, and the case-insensitive set
        /// drops repeats. For example, the base-directory candidate reappears as the first step of
        /// the upward walk, and the second copy is skipped, so no path is checked twice.
        /// </summary>
        private static IEnumerable<string> LandeVioAppExecutableCandidates()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in RawLandeVioAppExecutableCandidates())
            {
                var normalized = Path.GetFullPath(candidate);
                if (seen.Add(normalized))
                    yield return normalized;
            }
        }
        private static IEnumerable<string> LandeVioErpExecutableCandidates()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var candidate in RawLandeVioErpExecutableCandidates())
            {
                var normalized = Path.GetFullPath(candidate);
                if (seen.Add(normalized))
                    yield return normalized;
            }
        }
        /// <summary>
        /// Yields paths in falling priority: the recorded install path, the canonical install
        /// folder, the launcher's own folder, the per-user LANDEVIO folder, the downloaded updates,
        /// and then every ancestor folder. Because this is an iterator, ReadInstallState runs only
        /// when enumeration begins, not when the method is called.
        /// </summary>
        private static IEnumerable<string> RawLandeVioAppExecutableCandidates()
        {
            var state = ReadInstallState();
            // The null-conditional check covers both a missing state and an empty path, which is
            // why the null-forgiving operator on the next line holds.
            if (!string.IsNullOrWhiteSpace(state?.InstallPath))
                yield return Path.Combine(state.InstallPath!, "LandeVio.App.WinUI.exe");
            yield return Path.Combine(CanonicalInstallDir, "LandeVio.App.WinUI.exe");
            var installRoot = AppContext.BaseDirectory;
            yield return Path.Combine(installRoot, "LandeVio.App.WinUI.exe");
            yield return Path.Combine(installRoot, "LandeVio.App.WinUI", "LandeVio.App.WinUI.exe");
            // LocalApplicationData is per user, so each Windows account searches its own LANDEVIO
            // folder.
            var landeVioRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO");
            yield return Path.Combine(landeVioRoot, "LandeVio.App.WinUI.exe");
            yield return Path.Combine(landeVioRoot, "app", "LandeVio.App.WinUI.exe");
            var updatesDir = Path.Combine(landeVioRoot, "updates");
            if (Directory.Exists(updatesDir))
            {
                // OrderByDescending must read every matching file before it yields the first one.
                // The newest copy by last write time therefore comes first, whatever the folder
                // layout below updates is.
                foreach (var file in Directory.EnumerateFiles(updatesDir, "LandeVio.App.WinUI.exe", SearchOption.AllDirectories)
                    .OrderByDescending(File.GetLastWriteTimeUtc))
                {
                    yield return file;
                }
            }
            // Walks from the base directory up to the drive root, where Parent becomes null. For
            // C:\a\b it checks C:\a\b, C:\a and C:\ in that order.
            var current = new DirectoryInfo(installRoot);
            while (current is not null)
            {
                yield return Path.Combine(current.FullName, "LandeVio.App.WinUI.exe");
                yield return Path.Combine(current.FullName, "LandeVio.App.WinUI", "LandeVio.App.WinUI.exe");
                // Only Debug and Release outputs for this exact target framework folder are
                // probed. A build for another framework falls through to the project fallback.
                yield return Path.Combine(current.FullName, "src", "LandeVio.App.WinUI", "bin", "Debug", "net10.0-windows10.0.19041.0", "LandeVio.App.WinUI.exe");
                yield return Path.Combine(current.FullName, "src", "LandeVio.App.WinUI", "bin", "Release", "net10.0-windows10.0.19041.0", "LandeVio.App.WinUI.exe");
                current = current.Parent;
            }
        }
        private static string? FindLandeVioAppProject()
        {
            // The upward search stops at the first src\LandeVio.App.WinUI project found, so the
            // closest ancestor wins.
            var current = new DirectoryInfo(AppContext.BaseDirectory);
            while (current is not null)
            {
                var candidate = Path.Combine(current.FullName, "src", "LandeVio.App.WinUI", "LandeVio.App.WinUI.csproj");
                if (File.Exists(candidate))
                    return candidate;
                current = current.Parent;
            }
            return null;
        }
        /// <summary>
        /// Unlike the app list, there is no install-state or canonical-folder entry, so the search
        /// starts at the launcher's base directory.
        /// </summary>
        private static IEnumerable<string> RawLandeVioErpExecutableCandidates()
        {
            var installRoot = AppContext.BaseDirectory;
            yield return Path.Combine(installRoot, "LandeVio.Erp.WinUI.exe");
            yield return Path.Combine(installRoot, "LandeVio.Erp.WinUI", "LandeVio.Erp.WinUI.exe");
            var landeVioRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO");
            yield return Path.Combine(landeVioRoot, "LandeVio.Erp.WinUI.exe");
            yield return Path.Combine(landeVioRoot, "erp", "LandeVio.Erp.WinUI.exe");
            var updatesDir = Path.Combine(landeVioRoot, "updates");
            if (Directory.Exists(updatesDir))
                foreach (var file in Directory.EnumerateFiles(updatesDir, "LandeVio.Erp.WinUI.exe", SearchOption.AllDirectories)
                    .OrderByDescending(File.GetLastWriteTimeUtc)) yield return file;
            var current = new DirectoryInfo(installRoot);
            while (current is not null)
            {
                yield return Path.Combine(current.FullName, "LandeVio.Erp.WinUI.exe");
                yield return Path.Combine(current.FullName, "LandeVio.Erp.WinUI", "LandeVio.Erp.WinUI.exe");
                yield return Path.Combine(current.FullName, "src", "LandeVio.Erp.WinUI", "bin", "Debug", "net10.0-windows10.0.19041.0", "LandeVio.Erp.WinUI.exe");
                yield return Path.Combine(current.FullName, "src", "LandeVio.Erp.WinUI", "bin", "Release", "net10.0-windows10.0.19041.0", "LandeVio.Erp.WinUI.exe");
                current = current.Parent;
            }
        }
        private static string? FindLandeVioErpProject()
        {
            // Same closest-ancestor search as for the app project, using the ERP project path.
            var current = new DirectoryInfo(AppContext.BaseDirectory);
            while (current is not null)
            {
                var candidate = Path.Combine(current.FullName, "src", "LandeVio.Erp.WinUI", "LandeVio.Erp.WinUI.csproj");
                if (File.Exists(candidate))
                    return candidate;
                current = current.Parent;
            }
            return null;
        }
        private static bool IsDevelopmentPath(string path)
        {
            // The separators on both sides make only a bin folder directly inside
            // src\LandeVio.App.WinUI match. A sibling folder whose name merely starts with the same
            // text does not count.
            return path.Contains($"{Path.DirectorySeparatorChar}src{Path.DirectorySeparatorChar}LandeVio.App.WinUI{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Same separator-bounded match as for the app, for bin folders inside
        /// src\LandeVio.Erp.WinUI.
        /// </summary>
        private static bool IsErpDevelopmentPath(string path)
        {
            return path.Contains($"{Path.DirectorySeparatorChar}src{Path.DirectorySeparatorChar}LandeVio.Erp.WinUI{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase);
        }
        private static string LandeVioAppSearchDiagnostics()
        {
            var builder = new StringBuilder();
            builder.AppendLine("Проверенные пути:");
            // Take(25) caps both the report and the probing. Since the list is lazy, a large
            // updates folder or a deep folder tree never adds more than 25 lines, and File.Exists
            // is checked again for each listed path.
            foreach (var candidate in LandeVioAppExecutableCandidates().Take(25))
                builder.AppendLine($"{(File.Exists(candidate) ? "✓" : "×")} {candidate}");
            var project = FindLandeVioAppProject();
            // The project line is always appended, so the report shows whether the `dotnet run`
            // fallback was possible.
            builder.AppendLine(project is null ? "× LandeVio.App.WinUI.csproj не найден для dev запуска." : $"✓ Dev project: {project}");
            return builder.ToString();
        }
        private static string LandeVioErpSearchDiagnostics()
        {
            var builder = new StringBuilder();
            builder.AppendLine("Проверенные пути ERP:");
            foreach (var candidate in LandeVioErpExecutableCandidates().Take(25))
                builder.AppendLine($"{(File.Exists(candidate) ? "OK" : "--")} {candidate}");
            var project = FindLandeVioErpProject();
            builder.AppendLine(project is null ? "-- LandeVio.Erp.WinUI.csproj не найден для dev запуска." : $"OK Dev project: {project}");
            return builder.ToString();
        }
        /// <summary>
        /// Shows the detail in a scrollable, wrapping area capped at 420 pixels, so long
        /// diagnostics stay readable.
        /// </summary>
        private async Task ShowLaunchFailureAsync(string title, string detail)
        {
            // WinUI needs XamlRoot set before ShowAsync can show the dialog. The primary button
            // returns Primary and only closes, while the close button returns None, and so does
            // dismissing with Escape.
            var dialog = new ContentDialog
            {
                XamlRoot = RootGrid.XamlRoot,
                Title = title,
                PrimaryButtonText = "Закрыть",
                DefaultButton = ContentDialogButton.Primary,
                CloseButtonText = "Проверить обновление",
                Content = new ScrollViewer
                {
                    MaxHeight = 420,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = new TextBlock
                    {
                        Text = detail,
                        TextWrapping = TextWrapping.Wrap
                    }
                }
            };
            // "Проверить обновление" runs the check the settings' update button runs.
            if (await dialog.ShowAsync() == ContentDialogResult.None)
                await AutoCheckForUpdatesAsync(verbose: true);
        }

        /// <summary>
        /// Reads the file as a stream, so it is not loaded whole into memory. Returns the 32-byte
        /// digest as 64 uppercase hex characters, and the file is closed when the method ends.
        /// </summary>
        private static async Task<string> Sha256Async(string path)
        {
            await using var stream = File.OpenRead(path);
            var hash = await SHA256.HashDataAsync(stream);
            return Convert.ToHexString(hash);
        }
    }
}
