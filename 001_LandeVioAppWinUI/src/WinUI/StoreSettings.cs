using System.Globalization;

namespace LandeVio.App.WinUI;

/// <summary>How the till writes quantities into its input boxes.</summary>
internal static class StoreSettings
{
    /// <summary>Up to three decimals with a dot and no trailing zeros: 2.500 gives "2.5".</summary>
    public static string FormatQuantity(decimal quantity) => quantity.ToString("0.###", CultureInfo.InvariantCulture);
}
