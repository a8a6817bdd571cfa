namespace LandeVio.Owner.Android.Pages;

/// <summary>
/// Owner-screen state shared across sections: the chosen period and a one-shot "skip the cache".
/// </summary>
public static class OwnerState
{
    /// <summary>Set at login, so the first owner screen fetches instead of showing an old cache.</summary>
    public static bool ForceNetworkOnce { get; set; }

    /// <summary>"today", "7d" or "30d".</summary>
    public static string Period { get; set; } = "today";
}
