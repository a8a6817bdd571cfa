using System.Net.Http.Json;

namespace LandeVio.Owner.Android;

/// <summary>
/// Login flow shared by the owner and POS entry points: the login network call,
/// session persistence, and offline bootstrap. The only difference between owner
/// and pos after login is which shell root is set.
/// </summary>
public static class AuthFlow
{
    /// <summary>
    /// Attempts a login, persists the session token, and applies the returned snapshot.
    /// On success the shell root is switched; returns false (with <paramref name="status"/>
    /// set to a human message) on any failure so the caller can show it in its own status panel.
    /// </summary>
    public static async Task<bool> LoginAsync(
        string userName,
        string password,
        string? storeValue,
        Action<string> status,
        Action<int, string>? onHttpError = null)
    {
        var session = AppServices.Get<SessionState>();
        var api = AppServices.Get<ApiClient>();
        var snapshots = AppServices.Get<SnapshotStore>();

        // Blank or whitespace-only credentials fail before any network call, so no status other
        // than this message is shown.
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
        {
            status("Введите логин и пароль.");
            return false;
        }

        status("Подключаемся...");

        try
        {
            // A store value that isn't a valid GUID is sent as null rather than rejected, leaving
            // the server to choose the store.
            var request = new MobileLoginRequest(
                userName.Trim(),
                password,
                Guid.TryParse(storeValue, out var store) ? store : null,
                DeviceInfo.Current.Name,
                session.DeviceId(),
                null);

            // Anonymous POST: SendAsync would attach the session token and let that token's
            // outcome (e.g. 403) override the login result.
            using var response = await api.PostAsJsonNoAuthAsync("/api/mobile/auth/login", request);
            if (!response.IsSuccessStatusCode)
            {
                // Read the body once: the callers use it to explain, on screen, *why* a 403
                // happened — suspended business and other refusals share the status code
                // but need different recovery instructions.
                var body = string.Empty;
                // A body that can't be read leaves the empty string, so the message falls back to
                // the bare HTTP code.
                try { body = await response.Content.ReadAsStringAsync(); } catch { }

                status(DescribeLoginFailure((int)response.StatusCode, body));
                // The status text is set before the callback so a caller reacting to the code
                // still sees the explained message.
                onHttpError?.Invoke((int)response.StatusCode, body);
                return false;
            }

            var result = await response.Content.ReadFromJsonAsync<MobileLoginResponse>(ApiClient.JsonOptions);
            if (result is null || string.IsNullOrWhiteSpace(result.AccessToken))
            {
                status("Сервер вернул пустой ответ.");
                return false;
            }

            // Captured before the session fields are overwritten, because the store comparison
            // below needs the old value.
            var previousStoreId = session.StoreId;

            session.OwnerName = result.User.DisplayName;
            session.BusinessName = result.Business.Name;
            session.BusinessId = result.Business.Id;
            session.StoreId = result.StoreId;
            session.StoreName = result.StoreName;
            session.Role = result.Role;
            // A missing list becomes empty so later feature checks never meet null.
            session.DisabledFeatures = result.DisabledFeatures ?? [];

            if (result.StoreId != previousStoreId)
            {
                // Switching store drops state shared across screens so one store's data never
                // shows under another.
                SessionState.SharedStateReset?.Invoke();
            }

            // The snapshot is applied before the token is saved and before navigation, so the new
            // root opens with this login's data.
            snapshots.Apply(result.Snapshot);
            await session.SaveTokenAsync(result.AccessToken);

            // Not awaited: registration must not delay or fail the login.
            PushRegistration.RegisterAsync();

            // Start draining whatever this device still has queued from earlier, offline
            // sessions — otherwise it only happens when the owner opens the outbox screen.
            AppServices.Get<OfflineQueue>().FlushQueuesAsync(true);

            // A cashier login always means POS mode — regardless of how this login was
            // launched.
            if (result.Mode == "CashierPos" || result.Role == LandeVio.Domain.UserRole.Cashier)
            {
                session.LastMode = "pos";
                await GateIntoRootAsync(() => AppRoot.SetRoot(RootKind.Pos));
            }
            else
            {
                session.LastMode = "owner";
                // Makes the owner screen fetch from the network once instead of showing cached
                // data from an earlier session.
                Pages.OwnerState.ForceNetworkOnce = true;
                await GateIntoRootAsync(() => AppRoot.SetRoot(RootKind.Owner));
            }

            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including a malformed success body, is reported as a connection
            // failure.
            status($"Нет связи: {Formats.Friendly(ex)}");

            // Offline: keep whatever we cached last time rather than leaving the shell empty.
            snapshots.TryLoadCached();
            return false;
        }
    }

    /// <summary>
    /// A 403 that means the account is administratively suspended. Kept apart from
    /// every other 403 because the right instruction for the owner is completely different.
    /// </summary>
    public static bool IsSuspendedBusiness(int code, string body) =>
        code == 403 && (Formats.Contains(body, "suspended") || Formats.Contains(body, "not active"));

    static string DescribeLoginFailure(int code, string body)
    {
        if (code == 401) return "Неверный логин или пароль.";

        // Checked after 401 and before the generic branch, so a suspension never shows the raw
        // server text.
        if (IsSuspendedBusiness(code, body))
        {
            return "Аккаунт приостановлен — продлите тариф в разделе «Тариф и оплата».";
        }

        // Any other non-success login: show the server's message verbatim when it sent one.
        if (!string.IsNullOrWhiteSpace(body))
        {
            return $"Вход не выполнен. HTTP {code}: {body}";
        }

        return $"Вход не выполнен. HTTP {code}";
    }

    /// <summary>
    /// Update check before leaving the login screen. Any failure falls through to normal
    /// navigation — a login-path check must never be able to trap the owner behind a gate.
    /// </summary>
    static async Task GateIntoRootAsync(Action setRoot)
    {
        // Exactly one navigation, whatever the gate does.
        var proceeded = 0;
        // Interlocked guards against the gate calling back and also throwing, or calling back
        // twice, which would set the root twice.
        void ProceedOnce() { if (Interlocked.Exchange(ref proceeded, 1) == 0) setRoot(); }

        try
        {
            await Pages.UpdateGatePage.GateThenAsync(
                AppServices.Get<AppUpdater>(),
                ProceedOnce);
        }
        catch
        {
            // If the gate already proceeded before throwing, this call does nothing.
            ProceedOnce();
        }
    }
}
