namespace LandeVio.Owner.Android;

/// <summary>
/// The app's colours; each accent has a pale "Soft" pair for its backgrounds.
/// </summary>
public static class Theme
{
    public static readonly Color Background = Color.FromArgb("#F5F7FA");
    public static readonly Color Primary = Color.FromArgb("#2563EB");
    public static readonly Color TextPrimary = Color.FromArgb("#111827");
    public static readonly Color TextSecondary = Color.FromArgb("#6B7280");
    public static readonly Color Danger = Color.FromArgb("#DC2626");
    public static readonly Color AccentAmber = Color.FromArgb("#D97706");
    public static readonly Color AccentAmberSoft = Color.FromArgb("#FEF3C7");
    public static readonly Color AccentRose = Color.FromArgb("#E11D48");
    public static readonly Color AccentRoseSoft = Color.FromArgb("#FFE4E6");
    public static readonly Color AccentTeal = Color.FromArgb("#0D9488");
    public static readonly Color AccentTealSoft = Color.FromArgb("#CCFBF1");
    public static readonly Color AccentIndigo = Color.FromArgb("#4F46E5");
    public static readonly Color AccentIndigoSoft = Color.FromArgb("#E0E7FF");
    public static readonly Color AccentEmerald = Color.FromArgb("#059669");
    public static readonly Color AccentEmeraldSoft = Color.FromArgb("#D1FAE5");
}
