namespace LandeVio.Launcher.WinUI;

/// <summary>
/// The launcher's agreement page, opened in the browser from the agreement dialog.
/// </summary>
public static class AppUpdateService
{
    public const string CrmAgreementUrl = "https://landevio.example/agreement";
}

/// <summary>
/// What the update helper commits after a swap: the installed version and folder.
/// </summary>
public sealed record InstallState(string Version, string? InstallPath, DateTimeOffset InstalledAtUtc);

/// <summary>
/// The server refused this computer because every device slot of the licence is taken
/// (HTTP 409 from the launcher API).
/// </summary>
public sealed class DeviceLimitException(string message) : Exception(message);

/// <summary>
/// POST /api/promo/validate: the price of a plan with a promo code applied.
/// </summary>
public sealed record ValidatePromoCodeRequest(Guid PlanId, string Code);

public sealed record ValidatePromoCodeResult(bool IsValid, decimal FinalAmount, string Currency, decimal DiscountAmount, string Message);
