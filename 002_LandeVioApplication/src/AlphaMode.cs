namespace LandeVio.Application;

/// <summary>
/// Beta mode of a till, set on the machine: LANDEVIO_ALPHA=1 (or true) turns it on. It keeps the
/// default local admin and cashier accounts and lets staff sign in locally when the server is out
/// of reach; the store is shown under LANDEVIO_STORE_NAME, else a fixed beta name.
/// </summary>
public static class AlphaMode
{
    public static bool IsEnabled =>
        Environment.GetEnvironmentVariable("LANDEVIO_ALPHA") is { } value
        && (value.Trim() == "1" || value.Trim().Equals("true", StringComparison.OrdinalIgnoreCase));

    public static string StoreName =>
        Environment.GetEnvironmentVariable("LANDEVIO_STORE_NAME") is { Length: > 0 } name ? name : "LANDEVIO Beta";
}
