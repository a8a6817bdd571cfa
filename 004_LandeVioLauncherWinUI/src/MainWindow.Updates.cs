using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using LandeVio.Application.Billing;
using LandeVio.Domain.Billing;

namespace LandeVio.Launcher.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// Sends the current business, device id and machine fingerprint to the status endpoint. The
    /// server's business id, store id and license then replace the local ones before the summary
    /// text is built, and any request failure propagates to the caller.
    /// </summary>
    private async Task RefreshAccountStatusAsync()
    {
        var currentBusinessId = RequireBusiness();
        // Example: storeId 7 adds "&storeId=7", while a null storeId adds nothing, so the query
        // string stays well formed either way.
        var storeParameter = storeId is { } selectedStoreId ? $"&storeId={selectedStoreId}" : string.Empty;
        var envelope = await GetAsync<AccountStatusResult>($"/api/launcher/status?businessId={currentBusinessId}&deviceId={Uri.EscapeDataString(deviceId)}&fingerprint={Uri.EscapeDataString(machineFingerprint)}{storeParameter}");
        businessId = envelope.Business.Id;
        storeId = envelope.StoreId;
        SaveLicense(envelope.Business.Id, envelope.StoreId, envelope.License);
        // Both the paid period end and the offline license limit are converted from UTC to local
        // time and shown in the short "g" date-time format.
        AccountStatusText.Text = $"{envelope.Business.Name}\n" +
                                 $"Статус: {SubscriptionStatusLabel(envelope.Subscription.Status)}\n" +
                                 $"{StoreSlotsLabel(envelope.Subscription)}\n" +
                                 $"Доступ до: {envelope.Subscription.CurrentPeriodEndsAtUtc.LocalDateTime:g}\n" +
                                 $"Offline до: {envelope.License.OfflineValidUntilUtc.LocalDateTime:g}";
    }

    /// <summary>
    /// Example: 3 store slots with 1 complimentary gives "Оплачено магазинов: 3 (из них бесплатных:
    /// 1)", and 0 complimentary leaves the part in brackets out.
    /// </summary>
    private static string StoreSlotsLabel(SubscriptionDto subscription)
    {
        var text = $"Оплачено магазинов: {subscription.StoreSlots}";
        if (subscription.ComplimentarySlots > 0)
            text += $" (из них бесплатных: {subscription.ComplimentarySlots})";
        return text;
    }

    /// <summary>
    /// Any status without a label here falls back to the enum member's name, so a newly added
    /// status still shows something readable.
    /// </summary>
    private static string SubscriptionStatusLabel(SubscriptionStatus status) => status switch
    {
        SubscriptionStatus.Trial => "Пробный период",
        SubscriptionStatus.Active => "Активна",
        SubscriptionStatus.PastDue => "Просрочена оплата",
        SubscriptionStatus.Canceled => "Отменена",
        SubscriptionStatus.Suspended => "Приостановлена",
        SubscriptionStatus.Expired => "Истекла",
        _ => status.ToString()
    };

    /// <summary>
    /// Like the subscription labels, an unlisted request status falls back to its enum name.
    /// </summary>
    private static string ManualPaymentStatusLabel(ManualPaymentRequestStatus status) => status switch
    {
        ManualPaymentRequestStatus.Pending => "Ожидает подтверждения",
        ManualPaymentRequestStatus.Approved => "Подтверждена",
        ManualPaymentRequestStatus.Rejected => "Отклонена",
        _ => status.ToString()
    };

    /// <summary>
    /// Always fetches the latest release again and stores it in latestRelease, which
    /// InstallUpdate_Click reuses instead of requesting it a second time.
    /// </summary>
    private async void CheckUpdate_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        const string channel = "store-win";
        latestRelease = await GetAsync<AppReleaseDto>($"/api/launcher/releases/latest?channel={channel}");
        var version = DisplayVersion(latestRelease);
        var current = CurrentLauncherVersion();
        var newer = IsNewerVersion(version, current);
        ReleaseText.Text = $"Версия: {version}\n" +
                           $"{(newer ? (latestRelease.IsRequired ? "Обязательное обновление" : "Рекомендуемое обновление") : "Установлена актуальная версия")}\n" +
                           latestRelease.ReleaseNotes;
        if (!newer)
        {
            // The progress panel is hidden only when no download is running, so the progress of a
            // background download stays on screen.
            if (!updateDownloadInProgress)
                SetUpdateProgress(0, $"У вас уже установлена версия {current}.", visible: false, busy: false);
            SetStatus("LANDEVIO уже обновлен.");
            return;
        }

        if (updateDownloadInProgress)
        {
            // While a download is running, only its last reported percent is shown and no second
            // download is started.
            SetStatus($"Найдена версия {version}. Обновление уже скачивается ({updateDownloadPercent:0}%).");
            return;
        }

        SetStatus($"Найдена версия {version}. Скачивание идет в фоне.");
        // The download runs without being awaited, so the handler returns at once.
        // EnsureUpdatePackageAsync catches its own exceptions and reports them in the progress
        // panel.
        _ = EnsureUpdatePackageAsync(latestRelease, version);
    });

    /// <summary>
    /// Works in this order: refuse while a download runs, install an already-ready package,
    /// otherwise use a cached or freshly fetched release, stop if it is not newer, reuse a
    /// downloaded file whose hash matches, or else download in the foreground and check the hash.
    /// Every path ends in InstallOrOpenUpdateAsync, which checks the signature before anything is
    /// installed.
    /// </summary>
    private async void InstallUpdate_Click(object sender, RoutedEventArgs e) => await RunAsync(async () =>
    {
        if (updateDownloadInProgress)
        {
            SetStatus($"Обновление ещё скачивается ({updateDownloadPercent:0}%). Установка станет доступна после завершения.");
            return;
        }

        // All three ready fields must be set and the file must still exist, since the package can
        // be deleted between a background download and this click.
        if (readyUpdatePath is not null && readyUpdateVersion is not null && readyUpdateDownloadUrl is not null && File.Exists(readyUpdatePath))
        {
            await InstallOrOpenUpdateAsync(readyUpdatePath, readyUpdateVersion, readyUpdateDownloadUrl);
            return;
        }

        const string channel = "store-win";
        // The ??= operator fetches a release only when no earlier check has stored one.
        latestRelease ??= await GetAsync<AppReleaseDto>($"/api/launcher/releases/latest?channel={channel}");
        var version = DisplayVersion(latestRelease);
        var current = CurrentLauncherVersion();
        if (!IsNewerVersion(version, current))
        {
            ReleaseText.Text = $"Версия: {version}\nУстановлена актуальная версия\n{latestRelease.ReleaseNotes}";
            SetUpdateProgress(0, $"Обновление не требуется: установлена версия {current}.", visible: false, busy: false);
            SetStatus("LANDEVIO уже обновлен.");
            return;
        }

        var target = BuildUpdateTargetPath(latestRelease, version);
        // The && operator means the hash is computed only when the file exists. The comparison
        // ignores case because the hex digest may arrive in either case.
        var alreadyDownloaded = File.Exists(target) &&
                                (await Sha256Async(target)).Equals(latestRelease.Sha256, StringComparison.OrdinalIgnoreCase);
        if (alreadyDownloaded)
        {
            readyUpdatePath = target;
            readyUpdateVersion = version;
            readyUpdateDownloadUrl = latestRelease.DownloadUrl;
            await InstallOrOpenUpdateAsync(target, version, latestRelease.DownloadUrl);
            return;
        }

        SetUpdateProgress(0, $"Скачиваем версию {version}...", visible: true, busy: true);
        // Setting the flag makes the timer and the check button skip while this download runs, and
        // the finally block clears it even when the download throws.
        updateDownloadInProgress = true;
        try
        {
            await DownloadUpdateAsync(latestRelease.DownloadUrl, target);
        }
        finally
        {
            updateDownloadInProgress = false;
        }
        // The bar is set to 100 percent with busy false because hashing reports no progress of its
        // own.
        SetUpdateProgress(100, "Проверяем файл обновления...", visible: true, busy: false);
        var actualSha256 = await Sha256Async(target);
        if (!actualSha256.Equals(latestRelease.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            SetUpdateProgress(0, "Файл обновления поврежден.", visible: false, busy: false);
            throw new InvalidOperationException("Checksum обновления не совпадает. Установка остановлена.");
        }

        await InstallOrOpenUpdateAsync(target, version, latestRelease.DownloadUrl);
    });

    /// <summary>
    /// Verbose (the settings' check button) also reports "no update" and errors in the status bar.
    /// </summary>
    private async Task AutoCheckForUpdatesAsync(bool verbose = false)
    {
        // The whole body sits inside try, so no exception escapes into the timer's discarded task.
        try
        {
            // A running download, whether started by a button or by an earlier tick, makes this
            // check return at once.
            if (updateDownloadInProgress)
                return;

            const string channel = "store-win";
            var release = await GetAsync<AppReleaseDto>($"/api/launcher/releases/latest?channel={channel}");
            // Stored so that a later Install click can reuse this release without another request.
            latestRelease = release;
            var version = DisplayVersion(release);
            if (!IsNewerVersion(version, CurrentLauncherVersion()))
            {
                if (verbose)
                    SetStatus("LANDEVIO уже обновлен.");
                return;
            }

            ReleaseText.Text = $"Версия: {version}\n" +
                               $"{(release.IsRequired ? "Обязательное обновление" : "Рекомендуемое обновление")}\n" +
                               release.ReleaseNotes;
            // Awaited here, unlike in CheckUpdate_Click, so its failures are handled inside
            // EnsureUpdatePackageAsync before this method returns.
            await EnsureUpdatePackageAsync(release, version);
        }
        catch (Exception error)
        {
            // Updates must not disrupt cash register service. The user can retry manually.
            if (verbose)
                SetStatus("Не удалось проверить обновление: " + error.Message);
        }
    }

    /// <summary>
    /// The timer is created on the window's DispatcherQueue, so each tick runs on the UI thread and
    /// may update controls. It repeats every four hours, and each non-verbose check discards its
    /// task because it reports nothing on failure.
    /// </summary>
    private void StartUpdateCheckTimer()
    {
        try
        {
            // Creating the timer can throw, and the empty catch below then leaves the manual check
            // as the only way to update.
            updateCheckTimer = DispatcherQueue.CreateTimer();
            updateCheckTimer.Interval = TimeSpan.FromHours(4);
            updateCheckTimer.IsRepeating = true;
            updateCheckTimer.Tick += (_, _) => _ = AutoCheckForUpdatesAsync();
            updateCheckTimer.Start();
        }
        catch
        {
            // The manual check button remains available if the WinRT timer is unavailable.
        }
    }

    /// <summary>
    /// The flag file is written by the update helper only after a successful swap. It is deleted
    /// before the launch, so a launch that fails does not repeat on every start, and a failed
    /// delete is ignored.
    /// </summary>
    private async Task MaybeAutoOpenLandeVioAfterUpdateAsync()
    {
        var shouldOpenMarker = Path.Combine(LandeVioRoot, "open-landevio-after-update.flag");
        if (!File.Exists(shouldOpenMarker))
            return;

        try
        {
            File.Delete(shouldOpenMarker);
        }
        catch
        {
        }

        // Outside cashier mode a usable license is required, and without one the method returns
        // without launching, even though the flag is already gone.
        if (!cashierLauncherMode && GetUsableLicense() is null)
            return;

        try
        {
            // A 400 ms pause comes before launching, and any launch error is shown in the status
            // bar rather than thrown.
            await Task.Delay(400);
            if (cashierLauncherMode)
            {
                OpenLandeVio_Click(this, new RoutedEventArgs());
                return;
            }

            await LaunchFromStartContextAsync();
        }
        catch (Exception error)
        {
            SetStatus("Не удалось автоматически открыть LANDEVIO после обновления: " + error.Message);
        }
    }

    /// <summary>
    /// Makes sure a verified package for the given version is ready. In order, it reuses the ready
    /// package, then reuses an existing file whose hash matches, and otherwise downloads and checks
    /// both hash and signature. A reused file is not checked for its signature here, because
    /// InstallOrOpenUpdateAsync checks it again before installing. Any exception ends with a retry
    /// message in the progress panel.
    /// </summary>
    private async Task EnsureUpdatePackageAsync(AppReleaseDto release, string version)
    {
        if (updateDownloadInProgress)
            return;

        try
        {
            // readyUpdateVersion is compared with the DisplayVersion string, so a ready package
            // for an older version is not reused.
            if (readyUpdatePath is not null && readyUpdateVersion == version && File.Exists(readyUpdatePath))
            {
                MarkUpdateReady(version);
                return;
            }

            var target = BuildUpdateTargetPath(release, version);
            if (File.Exists(target))
            {
                var existingSha256 = await Sha256Async(target);
                if (existingSha256.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    readyUpdatePath = target;
                    readyUpdateVersion = version;
                    readyUpdateDownloadUrl = release.DownloadUrl;
                    MarkUpdateReady(version);
                    return;
                }
                // A file whose hash does not match is deleted so the download below can recreate
                // it.
                File.Delete(target);
            }

            updateDownloadInProgress = true;
            // The percent is reset so status messages in CheckUpdate_Click do not show the value
            // left over from a previous download.
            updateDownloadPercent = 0;
            try
            {
                SetUpdateProgress(0, $"Доступна версия {version} — скачивается...", visible: true, busy: true);
                await DownloadUpdateAsync(release.DownloadUrl, target);
                SetUpdateProgress(100, "Проверяем файл обновления...", visible: true, busy: false);
                var actualSha256 = await Sha256Async(target);
                if (!actualSha256.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(target);
                    SetUpdateProgress(0, "Файл обновления поврежден. Попробуем скачать позже.", visible: false, busy: false);
                    return;
                }

                SetUpdateProgress(100, "Проверяем подпись обновления...", visible: true, busy: false);
                if (!await VerifyUpdateSignatureAsync(target, release.DownloadUrl))
                {
                    // A refused package is deleted and the ready fields are cleared, so the next
                    // check downloads it again.
                    RefuseUnsignedUpdate(target);
                    return;
                }
                readyUpdatePath = target;
                readyUpdateVersion = version;
                readyUpdateDownloadUrl = release.DownloadUrl;
                MarkUpdateReady(version);
            }
            finally
            {
                // The finally block clears the flag on success, on early return and on exceptions,
                // and it runs before the outer catch reports the failure.
                updateDownloadInProgress = false;
            }
        }
        catch
        {
            SetUpdateProgress(0, $"Не удалось скачать версию {version} автоматически. Нажмите \"Установить\", чтобы повторить.", visible: false, busy: false);
        }
    }

    /// <summary>
    /// Both install buttons, the main one and the cashier one, show the version so either can start
    /// the install.
    /// </summary>
    private void MarkUpdateReady(string version)
    {
        SetUpdateProgress(100, $"Версия {version} скачана и проверена. Установка займет меньше минуты.", visible: true, busy: false);
        InstallUpdateButton.Content = $"Установить обновление {version}";
        CashierInstallUpdateButton.Content = $"Установить обновление {version}";
        SetStatus($"Обновление {version} готово к установке в один клик.");
    }

    private static string BuildUpdateTargetPath(AppReleaseDto release, string version)
    {
        var updateRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDEVIO", "updates");
        _ = Directory.CreateDirectory(updateRoot);
        var fileName = GetReleaseFileName(release.DownloadUrl, version);
        var extension = Path.GetExtension(fileName);
        if (string.IsNullOrWhiteSpace(extension))
            extension = ".zip";
        return Path.Combine(updateRoot, SafeFileName(Path.GetFileNameWithoutExtension(fileName), "LANDEVIO-" + version) + extension);
    }

    /// <summary>
    /// Checks the signature first on every call, whatever the source of the package, and returns
    /// false if it is refused. A zip is extracted, must contain one of the two executables, and
    /// then goes to the swap helper. Any other file is opened as an installer.
    /// </summary>
    private async Task<bool> InstallOrOpenUpdateAsync(string packagePath, string version, string downloadUrl)
    {
        SetUpdateProgress(100, "Проверяем подпись обновления...", visible: true, busy: true);
        if (!await VerifyUpdateSignatureAsync(packagePath, downloadUrl))
        {
            RefuseUnsignedUpdate(packagePath);
            return false;
        }

        if (Path.GetExtension(packagePath).Equals(".zip", StringComparison.OrdinalIgnoreCase))
        {
            SetUpdateProgress(100, $"Версия {version} скачана. Распаковываем пакет...", visible: true, busy: true);
            var extractedDir = await ExtractToStagingAsync(packagePath, version);
            var packageRoot = ResolvePackageRoot(extractedDir);
            // Either the launcher or the cashier executable anywhere in the package is enough;
            // when neither is found the install stops with an exception.
            if (FindFirstExecutable(packageRoot, "LandeVio.Launcher.WinUI.exe") is null
                && FindFirstExecutable(packageRoot, "LandeVio.App.WinUI.exe") is null)
                throw new InvalidOperationException("В пакете обновления не найден LandeVio.Launcher.WinUI.exe или LandeVio.App.WinUI.exe.");

            SetUpdateProgress(100, $"Версия {version} готова. Применяем обновление и перезапускаем...", visible: true, busy: false);
            // Starts the helper script and exits the application, and the helper performs the
            // actual directory swap.
            LaunchSwapHelperAndExit(packageRoot, version);
            return true;
        }

        SetUpdateProgress(100, $"Версия {version} скачана. Открываем установщик...", visible: true, busy: false);
        StartUpdateProcess(packagePath);
        SetStatus("Обновление версии " + version + " скачано и открыто.");
        return true;
    }

    /// <summary>
    /// The staging folder name joins the sanitised version with a UTC timestamp to the second, and
    /// an existing folder of the same name is deleted first. Extraction runs on the thread pool so
    /// the UI thread stays responsive, and it overwrites files that already exist.
    /// </summary>
    private static async Task<string> ExtractToStagingAsync(string packagePath, string version)
    {
        _ = Directory.CreateDirectory(LandeVioRoot);
        var stagingDir = Path.Combine(LandeVioRoot, $"staging-{SafeFileName(version, "update")}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}");
        if (Directory.Exists(stagingDir))
            Directory.Delete(stagingDir, recursive: true);
        _ = Directory.CreateDirectory(stagingDir);
        await Task.Run(() => ZipFile.ExtractToDirectory(packagePath, stagingDir, overwriteFiles: true));
        return stagingDir;
    }

    /// <summary>
    /// A top-level executable wins. Otherwise the folder of the first launcher match found is used,
    /// then that of the first cashier match, and the extraction folder itself when neither exists.
    /// Example: a zip holding "LANDEVIO\LandeVio.Launcher.WinUI.exe" resolves to
    /// "staging-...\LANDEVIO".
    /// </summary>
    private static string ResolvePackageRoot(string extractedDir)
    {
        if (File.Exists(Path.Combine(extractedDir, "LandeVio.Launcher.WinUI.exe")) || File.Exists(Path.Combine(extractedDir, "LandeVio.App.WinUI.exe")))
            return extractedDir;

        var entry = Directory.EnumerateFiles(extractedDir, "LandeVio.Launcher.WinUI.exe", SearchOption.AllDirectories).FirstOrDefault()
                    ?? Directory.EnumerateFiles(extractedDir, "LandeVio.App.WinUI.exe", SearchOption.AllDirectories).FirstOrDefault();
        return entry is null ? extractedDir : Path.GetDirectoryName(entry)!;
    }

    private void LaunchSwapHelperAndExit(string packageRoot, string version)
    {
        var processId = Environment.ProcessId;
        var launcherExe = Path.Combine(CanonicalInstallDir, "LandeVio.Launcher.WinUI.exe");
        var cashierExe = Path.Combine(CanonicalInstallDir, "LandeVio.App.WinUI.exe");
        // The backup folder name carries the current version (or "unknown") and a timestamp, so
        // the helper can later delete every older "previous-*" folder except this one.
        var previousDir = Path.Combine(LandeVioRoot, $"previous-{SafeFileName(CurrentLauncherVersion(), "unknown")}-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}");
        var selfPath = Environment.ProcessPath ?? launcherExe;
        var pendingStatePath = InstallStatePath + ".pending";

        // Stage the new install-state (it describes the target) before the helper swaps the directory.
        var newStateJson = JsonSerializer.Serialize(new InstallState(version, CanonicalInstallDir, DateTimeOffset.UtcNow), JsonOptions);
        // The pending state is written before the script starts. The helper moves it over
        // InstallStatePath only after robocopy succeeds and deletes it on failure, so
        // CurrentLauncherVersion reports the new version only after a completed swap. It is
        // written without a BOM.
        File.WriteAllText(pendingStatePath, newStateJson, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        // The helper waits for this process to exit, moves the current install directory aside,
        // copies the extracted package in its place and restores the previous directory if copying fails.
        // Afterwards it starts the launcher (or the cashier app) from the install directory.
        var helperSource = $"@echo off\n" +
                           $"chcp 65001 >nul\n" +
                           $"setlocal\n" +
                           $":waitloop\n" +
                           $"tasklist /FI \"PID eq {processId}\" 2>nul | find \"{processId}\" >nul\n" +
                           $"if not errorlevel 1 (\n" +
                           $"    timeout /t 1 /nobreak >nul\n" +
                           $"    goto waitloop\n" +
                           $")\n" +
                           $"set PREV=0\n" +
                           $"if not exist \"{CanonicalInstallDir}\" goto :copynew\n" +
                           $"move /y \"{CanonicalInstallDir}\" \"{previousDir}\" >nul\n" +
                           $"if errorlevel 1 goto :restoreold\n" +
                           $"set PREV=1\n" +
                           $":copynew\n" +
                           $"robocopy \"{packageRoot}\" \"{CanonicalInstallDir}\" /E /NFL /NDL /NJH /NJS /NC /NS /R:3 /W:1 >nul\n" +
                           $"if %errorlevel% GEQ 8 goto :undo\n" +
                           $"move /y \"{pendingStatePath}\" \"{InstallStatePath}\" >nul\n" +
                           $"echo {version}> \"{Path.Combine(LandeVioRoot, "open-landevio-after-update.flag")}\"\n" +
                           $"rmdir /s /q \"{packageRoot}\" 2>nul\n" +
                           $"for /d %%D in (\"{LandeVioRoot}\\previous-*\") do if /i not \"%%~fD\"==\"{previousDir}\" rmdir /s /q \"%%D\" 2>nul\n" +
                           $"if exist \"{launcherExe}\" (\n" +
                           $"    start \"\" \"{launcherExe}\"\n" +
                           $") else (\n" +
                           $"    if exist \"{cashierExe}\" start \"\" \"{cashierExe}\"\n" +
                           $")\n" +
                           $"goto :done\n" +
                           $":undo\n" +
                           $"if exist \"{CanonicalInstallDir}\" rmdir /s /q \"{CanonicalInstallDir}\"\n" +
                           $"if \"%PREV%\"==\"1\" move /y \"{previousDir}\" \"{CanonicalInstallDir}\" >nul\n" +
                           $":restoreold\n" +
                           $"del \"{pendingStatePath}\" 2>nul\n" +
                           $"echo {version}> \"{UpdateFailedMarkerPath}\"\n" +
                           $"if exist \"{launcherExe}\" (\n" +
                           $"    start \"\" \"{launcherExe}\"\n" +
                           $") else (\n" +
                           $"    if exist \"{cashierExe}\" (\n" +
                           $"        start \"\" \"{cashierExe}\"\n" +
                           $"    ) else (\n" +
                           $"        if exist \"{selfPath}\" start \"\" \"{selfPath}\"\n" +
                           $"    )\n" +
                           $")\n" +
                           $":done\n" +
                           $"del \"%~f0\"";
        // The script polls tasklist once a second until this PID is gone, treats a robocopy exit
        // code of 8 or more as failure, and retries busy files 3 times with a one-second wait. On
        // success it writes the version into the open-after-update flag and removes the staging
        // folder; on failure it writes the version into UpdateFailedMarkerPath. The millisecond
        // timestamp keeps helper names distinct, and the file carries no BOM while the script
        // switches cmd to UTF-8 with chcp 65001 for non-ASCII paths.
        var helperPath = Path.Combine(LandeVioRoot, $"apply-update-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}.cmd");
        File.WriteAllText(helperPath, helperSource, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        // cmd /c runs the script in a hidden window with LandeVioRoot as its working directory,
        // and this process does not wait for it.
        var helperInfo = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{helperPath}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = LandeVioRoot
        };
        _ = Process.Start(helperInfo);

        SetStatus($"Обновление {version} применяется. Программа перезапустится автоматически.");
        // The exit is required: the helper's wait loop only moves on once this process ID has
        // disappeared from tasklist.
        Microsoft.UI.Xaml.Application.Current.Exit();
    }

    /// <summary>
    /// UseShellExecute lets Windows open the file through its file association, and a null process
    /// result is treated as an error.
    /// </summary>
    private static void StartUpdateProcess(string fileName)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = fileName,
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(fileName) ?? Environment.CurrentDirectory
        };
        if (Process.Start(startInfo) is null)
            throw new InvalidOperationException("Windows не вернул процесс установщика.");
    }

    /// <summary>
    /// Sorts matches by their number of directory separators, so the shallowest wins, and breaks
    /// ties by case-insensitive path. Returns null when there is no match.
    /// </summary>
    private static string? FindFirstExecutable(string root, string executableName) =>
        Directory.EnumerateFiles(root, executableName, SearchOption.AllDirectories)
            .OrderBy(path => path.Count(character => character == Path.DirectorySeparatorChar || character == Path.AltDirectorySeparatorChar))
            .ThenBy(path => path, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

    /// <summary>
    /// A "fileName" query parameter wins and only its last segment is kept. Next comes the
    /// unescaped last path segment, and a relative or invalid URL falls back to
    /// "LANDEVIO-&lt;version&gt;.zip". Example: "...?fileName=LANDEVIO%202.1.zip" gives "LANDEVIO
    /// 2.1.zip".
    /// </summary>
    private static string GetReleaseFileName(string downloadUrl, string version)
    {
        if (Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri))
        {
            var fileNameFromQuery = GetQueryValue(uri.Query, "fileName");
            if (!string.IsNullOrWhiteSpace(fileNameFromQuery))
                return Path.GetFileName(fileNameFromQuery);

            var fileNameFromPath = Path.GetFileName(uri.LocalPath);
            if (!string.IsNullOrWhiteSpace(fileNameFromPath))
                return Uri.UnescapeDataString(fileNameFromPath);
        }

        return "LANDEVIO-" + version + ".zip";
    }

    /// <summary>
    /// Splits the query on '&amp;' and each pair on its first '=', matching the key without regard
    /// to case. The first match wins, and pairs without '=' are skipped.
    /// </summary>
    private static string? GetQueryValue(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query))
            return null;

        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            if (parts.Length == 2 && string.Equals(Uri.UnescapeDataString(parts[0]), key, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(parts[1].Replace("+", " "));
        }

        return null;
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '-', and uses the fallback for
    /// empty or whitespace input. Example: "2.1/beta" becomes "2.1-beta".
    /// </summary>
    private static string SafeFileName(string value, string fallback)
    {
        var text = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
            text = text.Replace(invalid, '-');
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// Streams the body into "&lt;target&gt;.partial" with ResponseHeadersRead, so the whole file
    /// is never held in memory, and reports progress for each chunk of up to 96 KB. The target is
    /// replaced by a move only after the byte count checks out, so it never holds a half-written
    /// download.
    /// </summary>
    private async Task DownloadUpdateAsync(string downloadUrl, string target)
    {
        var partial = target + ".partial";
        if (File.Exists(partial))
            File.Delete(partial);

        using var response = await http.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead);
        // A non-success status throws before any partial file is created.
        _ = response.EnsureSuccessStatusCode();
        var totalBytes = response.Content.Headers.ContentLength;
        long downloadedBytes = 0;
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var destination = File.Create(partial))
        {
            var buffer = new byte[96 * 1024];
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await destination.WriteAsync(buffer.AsMemory(0, read));
                downloadedBytes += read;
                if (totalBytes is > 0)
                {
                    // Example: 30 MB received of 120 MB gives 25. The clamp keeps the value at 100
                    // if more bytes arrive than Content-Length announced.
                    var percent = Math.Clamp(downloadedBytes * 100d / totalBytes.Value, 0, 100);
                    updateDownloadPercent = percent;
                    var downloadedText = FormatBytes(downloadedBytes);
                    var totalText = FormatBytes(totalBytes.Value);
                    SetUpdateProgress(percent, $"Скачивание обновления: {percent:0}% ({downloadedText} из {totalText})", visible: true, busy: true);
                }
                else
                {
                    // Without a Content-Length only the byte count is shown, and busy with 0
                    // percent makes SetUpdateProgress show an indeterminate bar.
                    SetUpdateProgress(0, $"Скачивание обновления: {FormatBytes(downloadedBytes)}", visible: true, busy: true);
                }
            }
        }

        // A known length that differs from the bytes received, for example after the stream ended
        // early, deletes the partial file and throws.
        if (totalBytes is > 0 && downloadedBytes != totalBytes.Value)
        {
            File.Delete(partial);
            throw new InvalidOperationException($"Загрузка неполная: получено {FormatBytes(downloadedBytes)} из {FormatBytes(totalBytes.Value)}. Повторите попытку.");
        }

        if (File.Exists(target))
            File.Delete(target);
        File.Move(partial, target);
    }

    /// <summary>
    /// Hashes the package bytes itself instead of relying on release.Sha256, then passes the hash
    /// and the fetched signature to ReleaseSignatureVerifier.Verify. A missing signature, a failed
    /// check or any exception returns false, and each outcome is written to the signature log.
    /// </summary>
    private async Task<bool> VerifyUpdateSignatureAsync(string packagePath, string downloadUrl)
    {
        try
        {
            byte[] sha256;
            await using (var stream = File.OpenRead(packagePath))
                sha256 = await SHA256.HashDataAsync(stream);
            var signature = await FetchSignatureAsync(downloadUrl);
            if (signature is null)
            {
                LogUpdateSecurityEvent($"Update REFUSED: signature file missing or unreadable for {downloadUrl}.");
                return false;
            }

            if (!ReleaseSignatureVerifier.Verify(sha256, signature))
            {
                LogUpdateSecurityEvent($"Update REFUSED: ECDSA signature verification failed for {downloadUrl} (sha256={Convert.ToHexString(sha256)}).");
                return false;
            }

            LogUpdateSecurityEvent($"Update signature OK for {downloadUrl} (sha256={Convert.ToHexString(sha256)}).");
            return true;
        }
        catch (Exception error)
        {
            LogUpdateSecurityEvent($"Update REFUSED: signature check error for {downloadUrl}: {error.Message}");
            return false;
        }
    }

    /// <summary>
    /// Makes up to two attempts with a 15-second timeout each. A 404 returns null at once, while
    /// other error codes and exceptions, timeouts included, are tried once more. An empty or
    /// whitespace body counts as no signature.
    /// </summary>
    private async Task<string?> FetchSignatureAsync(string downloadUrl)
    {
        var signatureUrl = BuildSignatureUrl(downloadUrl);
        for (var attempt = 1; attempt <= 2; attempt++)
        {
            try
            {
                using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var response = await http.GetAsync(signatureUrl, cancellation.Token);
                if (!response.IsSuccessStatusCode)
                {
                    LogUpdateSecurityEvent($"Signature fetch failed: HTTP {(int)response.StatusCode} for {signatureUrl} (attempt {attempt}).");
                    if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        return null; // no signature published for this artifact — retrying will not change it
                    continue;
                }

                var signature = (await response.Content.ReadAsStringAsync(cancellation.Token)).Trim();
                return signature.Length > 0 ? signature : null;
            }
            catch (Exception error)
            {
                LogUpdateSecurityEvent($"Signature fetch error for {signatureUrl} (attempt {attempt}): {error.Message}");
            }
        }

        return null;
    }

    /// <summary>
    /// Inserts ".sig" before the query so that URLs with query parameters keep them. Example:
    /// "a/b.zip?t=1" becomes "a/b.zip.sig?t=1", and "a/b.zip" becomes "a/b.zip.sig".
    /// </summary>
    internal static string BuildSignatureUrl(string downloadUrl)
    {
        var queryStart = downloadUrl.IndexOf('?');
        return queryStart < 0
            ? downloadUrl + ".sig"
            : downloadUrl[..queryStart] + ".sig" + downloadUrl[queryStart..];
    }

    /// <summary>
    /// Clears all three ready fields so no later click installs the refused file, and resets both
    /// buttons to their default text. A failed delete is only logged.
    /// </summary>
    private void RefuseUnsignedUpdate(string packagePath)
    {
        try
        {
            if (File.Exists(packagePath))
                File.Delete(packagePath);
        }
        catch (Exception error)
        {
            LogUpdateSecurityEvent($"Failed to delete refused update package {packagePath}: {error.Message}");
        }

        readyUpdatePath = null;
        readyUpdateVersion = null;
        readyUpdateDownloadUrl = null;
        InstallUpdateButton.Content = "Установить";
        CashierInstallUpdateButton.Content = "Скачать и установить";
        const string message = "Обновление не прошло проверку подписи и было отклонено. Попробуем позже.";
        SetUpdateProgress(0, message, visible: true, busy: false);
        SetStatus(message);
    }

    /// <summary>
    /// Appends one line per event to update-signature.log in LandeVioRoot, prefixed with the local
    /// time in round-trip "O" format.
    /// </summary>
    private static void LogUpdateSecurityEvent(string message)
    {
        try
        {
            _ = Directory.CreateDirectory(LandeVioRoot);
            File.AppendAllText(Path.Combine(LandeVioRoot, "update-signature.log"), $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
            // Never let diagnostics break the update flow.
        }
    }

    /// <summary>
    /// Reads the version the helper wrote after a failed swap and deletes the marker so the notice
    /// appears only once. An empty marker gives the message without a version.
    /// </summary>
    private void ShowUpdateFailureNoticeIfAny()
    {
        try
        {
            if (!File.Exists(UpdateFailedMarkerPath))
                return;
            var failedVersion = File.ReadAllText(UpdateFailedMarkerPath).Trim();
            File.Delete(UpdateFailedMarkerPath);
            var failureMessage = string.IsNullOrWhiteSpace(failedVersion)
                ? "Обновление не удалось — работает прежняя версия."
                : $"Обновление до версии {failedVersion} не удалось — работает прежняя версия.";
            SetUpdateProgress(0, failureMessage, visible: true, busy: false);
            SetStatus(failureMessage);
        }
        catch
        {
            // Informational only.
        }
    }

    /// <summary>
    /// The bar is indeterminate only while busy with no percent yet, its value is clamped to 0–100,
    /// and the ring follows busy.
    /// </summary>
    private void SetUpdateProgress(double percent, string message, bool visible, bool busy)
    {
        UpdateProgressPanel.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        UpdateProgressText.Text = message;
        UpdateProgressRing.IsActive = busy;
        UpdateProgressBar.IsIndeterminate = busy && percent <= 0;
        UpdateProgressBar.Value = Math.Clamp(percent, 0, 100);
    }

    /// <summary>
    /// Takes the first run of two to four dot-separated numbers. Example: "v2.3.1-beta" gives
    /// "2.3.1", while null or "release" gives "0.0.0", which is never newer than a parseable
    /// current version.
    /// </summary>
    internal static string DisplayVersion(AppReleaseDto release)
    {
        var rawVersion = release.Version?.Trim() ?? string.Empty;
        var match = Regex.Match(rawVersion, @"\d+(?:\.\d+){1,3}");
        return match.Success ? match.Value : "0.0.0";
    }

    /// <summary>
    /// The version in the install-state file comes first, because the helper updates it after each
    /// swap. Next comes the first three parts of the assembly version, and "1.0.0" if there is
    /// none.
    /// </summary>
    private static string CurrentLauncherVersion()
    {
        var state = ReadInstallState();
        if (!string.IsNullOrWhiteSpace(state?.Version))
            return state.Version;

        return typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    }

    /// <summary>
    /// A missing file, a read error or bad JSON all return null, so callers fall back to the
    /// assembly version.
    /// </summary>
    private static InstallState? ReadInstallState()
    {
        try
        {
            return File.Exists(InstallStatePath)
                ? JsonSerializer.Deserialize<InstallState>(File.ReadAllText(InstallStatePath), JsonOptions)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An unparseable candidate is never newer, an unparseable current version makes any valid
    /// candidate newer, and otherwise the parts are compared as numbers. Example: "2.10.0" is newer
    /// than "2.9.1", although a string comparison would order them the other way.
    /// </summary>
    internal static bool IsNewerVersion(string candidate, string current)
    {
        if (!Version.TryParse(NormalizeVersion(candidate), out var candidateVersion))
            return false;
        return !Version.TryParse(NormalizeVersion(current), out var currentVersion) || candidateVersion.CompareTo(currentVersion) > 0;
    }
}
