using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using LandeVio.Application.Billing;
using LandeVio.Application.Security;

namespace LandeVio.Launcher.WinUI;

/// <summary>
/// The launcher's own plumbing that its handlers call: the cloud API, the licence cache and its
/// gate, the saved session, the launch of LANDEVIO, plans and promo codes, cashier mode and the
/// launcher password, and the update folders.
/// </summary>
public sealed partial class MainWindow
{
    private static string LandeVioRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO");
    /// <summary>
    /// The launcher and LandeVio.App.WinUI.exe are installed side by side here; the update helper
    /// swaps this folder whole.
    /// </summary>
    private static string CanonicalInstallDir => Path.Combine(LandeVioRoot, "app");
    private static string InstallStatePath => Path.Combine(LandeVioRoot, "install-state.json");
    private static string UpdateFailedMarkerPath => Path.Combine(LandeVioRoot, "update-failed.flag");
    private static string SessionPath => Path.Combine(LandeVioRoot, "launcher-session.json");
    /// <summary>
    /// Web defaults; enums are read from either names or numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };

    private sealed record LauncherSession(string? AccessToken, string? StoreName);

    private async Task<T> GetAsync<T>(string relativePath)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ApiBase + relativePath);
        return await SendAsync<T>(request);
    }

    private async Task<TResponse> PostAsync<TRequest, TResponse>(string relativePath, TRequest body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, ApiBase + relativePath) { Content = JsonContent.Create(body, options: JsonOptions) };
        return await SendAsync<TResponse>(request);
    }

    /// <summary>
    /// Each API call has its own 30-second limit, as the shared client has none for downloads. A
    /// refusal carries the server's message; 409 means the device limit of the licence.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpRequestMessage request)
    {
        if (!string.IsNullOrWhiteSpace(accessToken))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var response = await http.SendAsync(request, timeout.Token);
        if (!response.IsSuccessStatusCode)
        {
            var message = await ReadErrorMessageAsync(response);
            throw response.StatusCode == HttpStatusCode.Conflict ? new DeviceLimitException(message) : new InvalidOperationException(message);
        }

        return await response.Content.ReadFromJsonAsync<T>(JsonOptions, timeout.Token)
               ?? throw new InvalidOperationException("Сервер вернул пустой ответ.");
    }

    private static async Task<string> ReadErrorMessageAsync(HttpResponseMessage response)
    {
        var body = (await response.Content.ReadAsStringAsync()).Trim();
        try
        {
            using var document = JsonDocument.Parse(body);
            foreach (var name in new[] { "message", "detail", "title", "error" })
                if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString()!;
        }
        catch (JsonException)
        {
            // Plain text is shown as it is.
        }

        return body.Length > 0 ? body : $"Сервер ответил HTTP {(int)response.StatusCode}.";
    }

    /// <summary>
    /// Every handler's errors end here as a status line; a device-limit refusal gets its dialog.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try
        {
            await action();
        }
        catch (DeviceLimitException error)
        {
            await ShowDeviceLimitDialogAsync(error);
        }
        catch (Exception error)
        {
            SetStatus(error.Message);
        }
    }

    private Guid RequireBusiness() => businessId ?? throw new InvalidOperationException("Сначала создайте аккаунт или войдите.");

    private void SetAccessToken(string token)
    {
        accessToken = token;
        SaveSession();
    }

    private void SaveSession()
    {
        Directory.CreateDirectory(LandeVioRoot);
        File.WriteAllText(SessionPath, JsonSerializer.Serialize(new LauncherSession(accessToken, storeName), JsonOptions));
    }

    private void RestoreSavedSession()
    {
        try
        {
            var session = File.Exists(SessionPath) ? JsonSerializer.Deserialize<LauncherSession>(File.ReadAllText(SessionPath), JsonOptions) : null;
            accessToken = session?.AccessToken;
            storeName = session?.StoreName;
        }
        catch (Exception)
        {
            // A damaged session file only means signing in again.
        }
    }

    private void SaveLicense(Guid businessId, Guid storeId, LicenseResponse license)
        => licenseCache.Save(new CachedLicense(businessId, storeId, license.Token, license.ValidUntilUtc, license.OfflineValidUntilUtc, DateTimeOffset.UtcNow));

    /// <summary>
    /// A damaged cache file counts as no licence.
    /// </summary>
    private CachedLicense? ReadCachedLicense()
    {
        try
        {
            return licenseCache.Load();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private void LoadCachedLicense()
    {
        if (ReadCachedLicense() is { } cached)
        {
            businessId = cached.BusinessId;
            storeId = cached.StoreId;
        }
    }

    /// <summary>
    /// The licence gate: every way into LANDEVIO asks it first.
    /// </summary>
    private CachedLicense? GetUsableLicense() => SelectUsableLicense(ReadCachedLicense(), DateTimeOffset.UtcNow, out offlineGraceLaunchPending);

    /// <summary>
    /// A cached licence is usable while both its expiries are ahead. After the earlier one it
    /// stays usable through 002's offline grace (5 days, inclusive), and such a launch is flagged.
    /// </summary>
    internal static CachedLicense? SelectUsableLicense(CachedLicense? license, DateTimeOffset nowUtc, out bool withinGrace)
    {
        withinGrace = false;
        if (license is null)
            return null;
        if (nowUtc <= license.ValidUntilUtc && nowUtc <= license.OfflineValidUntilUtc)
            return license;
        withinGrace = LicenseOfflineGracePolicy.IsWithinGrace(license.ValidUntilUtc, license.OfflineValidUntilUtc, nowUtc, out _);
        return withinGrace ? license : null;
    }

    /// <summary>
    /// Cashier mode opens LANDEVIO through the same licence gate as the main button.
    /// </summary>
    private async void OpenLandeVio_Click(object sender, RoutedEventArgs e)
    {
        if (GetUsableLicense() is null)
        {
            SetStatus("Лицензия не найдена или истекла. Откройте настройки launcher и обновите лицензию.");
            return;
        }

        await LaunchFromStartContextAsync();
    }

    /// <summary>
    /// Asks the server for the start context (it refreshes the licence, which is then checked
    /// again); with no answer from the server the cached licence decides alone. The POS window
    /// gets the business, store, store name and API address through its environment.
    /// </summary>
    private Task LaunchFromStartContextAsync() => RunAsync(async () =>
    {
        var license = GetUsableLicense() ?? throw new InvalidOperationException("Лицензия не найдена или истекла. Войдите или продлите тариф.");
        var route = "pos";
        try
        {
            var context = await GetAsync<LauncherStartContextResult>($"/api/launcher/start-context?businessId={license.BusinessId}&storeId={license.StoreId}&deviceId={Uri.EscapeDataString(deviceId)}&fingerprint={Uri.EscapeDataString(machineFingerprint)}");
            businessId = context.Business.Id;
            storeId = context.StoreId;
            storeName = context.Stores.FirstOrDefault(store => store.Id == context.StoreId)?.Name ?? storeName;
            route = context.Route;
            SaveLicense(context.Business.Id, context.StoreId, context.License);
            SaveSession();
            license = GetUsableLicense() ?? throw new InvalidOperationException(context.Message);
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException)
        {
            // Offline: the cached licence checked above stands.
        }

        var erp = string.Equals(route, "erp", StringComparison.OrdinalIgnoreCase);
        var target = erp ? FindLandeVioErpApp() : FindLandeVioApp();
        if (target is null)
        {
            await ShowLaunchFailureAsync("LANDEVIO не найден", erp ? LandeVioErpSearchDiagnostics() : LandeVioAppSearchDiagnostics());
            return;
        }

        var startInfo = new ProcessStartInfo(target.FileName, target.Arguments) { UseShellExecute = target.UseShellExecute, WorkingDirectory = target.WorkingDirectory };
        startInfo.Environment["LANDEVIO_API_URL"] = ApiBase;
        startInfo.Environment["LANDEVIO_BUSINESS_ID"] = license.BusinessId.ToString();
        startInfo.Environment["LANDEVIO_STORE_ID"] = license.StoreId.ToString();
        if (!string.IsNullOrWhiteSpace(storeName))
            startInfo.Environment["LANDEVIO_STORE_NAME"] = storeName;
        try
        {
            _ = Process.Start(startInfo) ?? throw new InvalidOperationException("Windows не вернул процесс LANDEVIO.");
        }
        catch (Exception error)
        {
            await ShowLaunchFailureAsync("Не удалось открыть LANDEVIO", error.Message + "\n\n" + target.DisplayPath);
            return;
        }

        SetStatus(offlineGraceLaunchPending
            ? $"LANDEVIO открыт по сохраненной лицензии. Подключитесь к интернету до {LicenseOfflineGracePolicy.GraceLimitUtc(license.ValidUntilUtc, license.OfflineValidUntilUtc).LocalDateTime:g}."
            : "LANDEVIO открыт.");
        offlineGraceLaunchPending = false;
    });

    /// <summary>
    /// Runs fire-and-forget from the constructor, so it reports its own errors.
    /// </summary>
    private async Task RefreshPlansAsync()
    {
        try
        {
            var loaded = await GetAsync<List<PlanDto>>("/api/launcher/plans");
            plans = loaded.Select(PlanChoice.From).ToList();
            PlansList.ItemsSource = plans;
            PlanCombo.ItemsSource = plans;
        }
        catch (Exception error)
        {
            SetStatus("Тарифы не загружены: " + error.Message);
        }
    }

    private async Task OpenPaymentSectionAsync()
    {
        ShowView(LauncherView.Payment);
        if (plans.Count == 0)
            await RefreshPlansAsync();
        SetStatus("Выберите тариф и отправьте заявку на оплату.");
    }

    private Task SubmitRenewalAsync(PlanChoice plan, string payerName, string payerPhone, string note)
        => SubmitManualPaymentRequestAsync(RequireBusiness(), plan, payerName, payerPhone, "Продление: " + note, 0);

    /// <summary>
    /// A code that gives free access returns a licence, which is saved, and LANDEVIO opens through
    /// the licence gate; otherwise the plans view shows what is left to pay.
    /// </summary>
    private async Task SendPromotionCodeAsync(Guid? planId, string code)
    {
        var id = RequireBusiness();
        var result = await PostAsync<CheckoutRequest, CheckoutResult>(
            "/api/launcher/checkout",
            new CheckoutRequest(id, planId ?? Guid.Empty, code, string.Empty, string.Empty, deviceId, deviceName, machineFingerprint));
        SetStatus(result.Message);
        if (result.License is not null)
        {
            SaveLicense(id, storeId ?? Guid.Empty, result.License);
            await LaunchFromStartContextAsync();
            return;
        }

        PlanCombo.SelectedItem = plans.FirstOrDefault(plan => plan.Id == planId);
        PromoCodeBox.Text = code;
        ShowView(LauncherView.Payment);
    }

    /// <summary>
    /// Returns the caption of the button pressed; the external link opens the browser and closes
    /// the dialog with its own caption. Closing otherwise gives null.
    /// </summary>
    private async Task<string?> ShowNoticeDialogAsync(string title, string text, string primary, string secondary, string externalCaption, string externalUrl)
    {
        string? selected = null;
        var external = new HyperlinkButton { Content = externalCaption };
        var dialog = new ContentDialog
        {
            XamlRoot = Content.XamlRoot,
            Title = title,
            Content = new ScrollViewer
            {
                MaxHeight = 460,
                Content = new StackPanel { Spacing = 12, Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, external } }
            },
            PrimaryButtonText = primary,
            SecondaryButtonText = secondary,
            DefaultButton = ContentDialogButton.Primary
        };
        external.Click += (_, _) =>
        {
            selected = externalCaption;
            dialog.Hide();
            Process.Start(new ProcessStartInfo { FileName = externalUrl, UseShellExecute = true });
        };
        return await dialog.ShowAsync() switch
        {
            ContentDialogResult.Primary => primary,
            ContentDialogResult.Secondary => secondary,
            _ => selected
        };
    }

    private bool LoadCashierMode() => File.Exists(launcherModePath) && File.ReadAllText(launcherModePath).Trim() == "cashier";

    private void SaveCashierMode(bool enabled)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(launcherModePath)!);
        File.WriteAllText(launcherModePath, enabled ? "cashier" : "full");
    }

    private bool HasCustomLauncherPassword() => File.Exists(launcherPasswordPath);

    private bool LauncherPasswordMatches(string password) => HasCustomLauncherPassword()
        ? PasswordHasher.Verify(password, File.ReadAllText(launcherPasswordPath).Trim())
        : password == DefaultLauncherPassword;

    private void SaveLauncherPassword(string password)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(launcherPasswordPath)!);
        File.WriteAllText(launcherPasswordPath, PasswordHasher.Hash(password));
    }

    /// <summary>
    /// At start nothing is being staged or downloaded, so staging folders and partial downloads
    /// are leftovers; of the backups only the newest is kept.
    /// </summary>
    private static void CleanupOldUpdateFolders()
    {
        if (!Directory.Exists(LandeVioRoot))
            return;
        var staleFolders = Directory.EnumerateDirectories(LandeVioRoot, "staging-*")
            .Concat(Directory.EnumerateDirectories(LandeVioRoot, "previous-*").OrderByDescending(Directory.GetCreationTimeUtc).Skip(1));
        var updates = Path.Combine(LandeVioRoot, "updates");
        var partials = Directory.Exists(updates) ? Directory.EnumerateFiles(updates, "*.partial") : [];
        foreach (var folder in staleFolders.ToList())
            try { Directory.Delete(folder, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        foreach (var partial in partials.ToList())
            try { File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Missing parts count as 0, so "1.2" and "1.2.0.0" compare equal.
    /// </summary>
    internal static string NormalizeVersion(string version)
    {
        var parts = version.Trim().Split('.').ToList();
        while (parts.Count < 4)
            parts.Add("0");
        return string.Join('.', parts.Take(4));
    }

    private static string FormatBytes(long bytes)
    {
        string[] units = ["Б", "КБ", "МБ", "ГБ"];
        double value = bytes;
        var unit = 0;
        while (value >= 1024 && unit < units.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return $"{value:0.#} {units[unit]}";
    }
}
