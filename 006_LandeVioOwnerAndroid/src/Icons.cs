namespace LandeVio.Owner.Android;

/// <summary>
/// Const values are copied into each use site at compile time, so code in another assembly keeps
/// the old character until it is rebuilt.
/// </summary>
public static class Icons
{
    /// <summary>
    /// No two constants share a value, so each name maps to a distinct glyph.
    /// </summary>
    public const string Home = "\uE88A";
    public const string Insights = "\uF092";
    public const string BarChart = "\uE26B";
    public const string Inventory2 = "\uE1A1";
    public const string AccountBalanceWallet = "\uE850";
    public const string MoreHoriz = "\uE5D3";
    public const string PointOfSale = "\uF17E";
    public const string QrCodeScanner = "\uF206";
    public const string Search = "\uE8B6";
    public const string Add = "\uE145";
    public const string Close = "\uE5CD";
    public const string ChevronRight = "\uE5CC";
    public const string ArrowBack = "\uE5C4";
    public const string Person = "\uE7FD";
    public const string Group = "\uE7EF";
    public const string Storefront = "\uEA12";
    public const string LocalShipping = "\uE558";
    public const string ReceiptLong = "\uEF6E";
    public const string Payments = "\uEF63";
    public const string TrendingUp = "\uE8E5";
    public const string Warning = "\uE002";
    public const string Error = "\uE000";
    public const string CheckCircle = "\uE86C";
    public const string Sync = "\uE627";
    public const string Settings = "\uE8B8";
    public const string Logout = "\uE9BA";
    public const string Edit = "\uE3C9";
    public const string Delete = "\uE872";
    /// <summary>
    /// Visibility and VisibilityOff are separate characters with nothing linking them. Code that
    /// toggles between them must pick the string itself, and the same holds for the Flashlight,
    /// Videocam and Expand pairs.
    /// </summary>
    public const string Visibility = "\uE8F4";
    public const string VisibilityOff = "\uE8F5";
    public const string ShoppingCart = "\uE8CC";
    /// <summary>
    /// Inventory and Inventory2 have different code points, as do Wallet and AccountBalanceWallet,
    /// so swapping one name for the other changes the glyph shown.
    /// </summary>
    public const string Inventory = "\uE179";
    public const string Category = "\uE574";
    public const string BadgeIcon = "\uEA67";
    public const string Schedule = "\uE8B5";
    public const string AttachMoney = "\uE227";
    public const string CreditCard = "\uE870";
    public const string AccountCircle = "\uE853";
    public const string Refresh = "\uE5D5";
    public const string ContentCopy = "\uE14D";
    public const string Phone = "\uE0CD";
    public const string CalendarMonth = "\uEBCC";
    public const string Medication = "\uF033";
    public const string Remove = "\uE15B";
    public const string ExpandMore = "\uE5CF";
    public const string ExpandLess = "\uE5CE";
    public const string Check = "\uE5CA";
    public const string History = "\uE889";
    public const string Assignment = "\uE85D";
    public const string SwapHoriz = "\uE8D4";
    public const string Store = "\uE8D1";
    public const string Notifications = "\uE7F4";
    public const string Percent = "\uEB58";
    public const string Savings = "\uE2EB";
    public const string Wallet = "\uF8FF";
    public const string Description = "\uE873";
    public const string Tune = "\uE429";
    public const string Menu = "\uE5D2";
    public const string Science = "\uEA4B";
    public const string Block = "\uE14B";
    public const string FlashlightOn = "\uF00B";
    public const string FlashlightOff = "\uF00A";
    public const string Videocam = "\uE04B";
    public const string VideocamOff = "\uE04C";
    public const string Chat = "\uE0B7";
    public const string Send = "\uE163";
    public const string Mic = "\uE029";
    public const string Stop = "\uE047";
    public const string PlayArrow = "\uE037";
    public const string Lock = "\uE897";
    public const string AttachFile = "\uE226";
    public const string InsertDriveFile = "\uE24D";
}
