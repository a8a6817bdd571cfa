namespace LandeVio.Application.Security;

/// <summary>
/// Single place that decides whether the seeded emergency administrator account may be
/// created. A seeded secret that is empty or shorter than 20 characters must never
/// create a working account.
/// </summary>
public static class BootstrapAdminPolicy
{
    public static bool CanCreate(string? password)
    {
        // A whitespace-only secret is refused even if it is 20 or more characters long. Length
        // counts UTF-16 chars.
        return !string.IsNullOrWhiteSpace(password) && password.Length >= 20;
    }
}
